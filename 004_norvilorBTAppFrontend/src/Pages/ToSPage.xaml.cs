/*
 * Code-behind for a compiled XAML page that binds to a ToSPageVM, which receives this page's
 * navigation.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norvilor.BTApp.Frontend.ViewModel;
using norvilor.BTApp.Frontend.Controls;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToSPage : ContentPage
    {
        public ToSPage()
        {
            // Assigned before InitializeComponent, so the XAML elements get this context as they
            // are created.
            this.BindingContext = new ToSPageVM(this.Navigation);
            this.InitializeComponent();
        }
    }
}
