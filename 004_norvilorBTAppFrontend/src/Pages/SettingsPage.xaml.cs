using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    /// <summary>
    /// Lists the supported languages; a tap switches the app to the tapped one.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        public SettingsPage()
        {
            // Set before InitializeComponent so the bindings resolve against it when created.
            BindingContext = new SettingsPageVM();
            InitializeComponent();
        }
    }
}
