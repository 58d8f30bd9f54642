/*
 * Compiled XAML menu page that receives its view model through the constructor and uses it as the
 * page's binding context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using norvilor.BTApp.Frontend.ViewModel;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MenuPage : ContentPage
    {
        public MenuPage(MenuPageVM menuPageVM)
        {
            // Assigned before InitializeComponent, so the XAML-built child elements inherit this
            // view model as they are created.
            BindingContext = menuPageVM;

            InitializeComponent();
        }
    }
}
