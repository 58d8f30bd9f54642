using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Pages
{
    /// <summary>
    /// The main screen on tablets and other idioms: the menu beside the overview.
    /// </summary>
    public class MainPage : FlyoutPage
    {
        public MainPage()
        {
            var detail = new NavigationPage(new LubricatorListPage());
            // The menu opens its pages on the overview's navigation stack.
            Flyout = new MenuPage(new MenuPageVM(detail.Navigation));
            Detail = detail;
        }
    }
}
