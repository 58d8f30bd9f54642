/*
 * Login page that binds to the shared LoginDialogVM instance and hands the view model this page's
 * Navigation each time the page appears.
 */
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginDialog : ContentPage
    {
        public LoginDialog()
        {
            // Set before InitializeComponent, so bindings created from the XAML already have the
            // view model as their context.
            BindingContext = LoginDialogVM.Instance;
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            // Runs on every appearance, before base.OnAppearing.
            LoginDialogVM.Instance.OnAppearing(Navigation);
            base.OnAppearing();
        }
    }
}
