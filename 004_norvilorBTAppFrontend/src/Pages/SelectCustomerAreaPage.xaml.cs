/*
 * Shows a page for choosing an area of one customer: it builds a view model from the customer id
 * and its own navigation, binds it, and passes each appearance on to it.
 */
using norvilor.BTApp.Frontend.Controls;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectCustomerAreaPage : ContentPage
    {
        private SelectCustomerAreaPageVM viewModel;

        public SelectCustomerAreaPage(string customerId)
        {
            viewModel = new SelectCustomerAreaPageVM(customerId, this.Navigation);

            // The context is set before the XAML is loaded, so bindings created by
            // InitializeComponent resolve against this view model.
            this.BindingContext = viewModel;

            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            viewModel.OnAppearing();

            base.OnAppearing();
        }
    }
}
