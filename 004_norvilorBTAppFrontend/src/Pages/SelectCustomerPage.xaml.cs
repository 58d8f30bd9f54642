/*
 * Page that builds its view model with the page's Navigation, binds to it, and lets it react each
 * time the page appears.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectCustomerPage : ContentPage
    {
        private ViewModel.SelectCustomerPageVM viewModel;

        public SelectCustomerPage()
        {
            viewModel = new ViewModel.SelectCustomerPageVM(Navigation);
            // BindingContext is set before InitializeComponent, so XAML bindings find the view
            // model as soon as they are created.
            BindingContext = viewModel;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            viewModel.OnAppearing();

            base.OnAppearing();
        }
    }
}
