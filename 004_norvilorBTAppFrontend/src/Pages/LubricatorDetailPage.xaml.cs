using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    /// <summary>
    /// Details of one lubricator; the page connects to it while shown.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LubricatorDetailPage : ContentPage
    {
        public LubricatorDetailPage(LubricatorListItemVM lubricator, INavigation navigation)
        {
            // The shared view model is pointed at this lubricator before the bindings read it.
            LubricatorDetailPageVM.Instance.UpdateLubricatorDetailPage(lubricator, navigation);
            BindingContext = LubricatorDetailPageVM.Instance;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            LubricatorDetailPageVM.Instance.OnAppearing();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            LubricatorDetailPageVM.Instance.OnDisappearing();
            base.OnDisappearing();
        }
    }
}
