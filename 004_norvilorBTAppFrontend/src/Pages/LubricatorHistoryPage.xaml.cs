/*
 * Xamarin.Forms page for one lubricator's history; the constructor builds the XAML view, then
 * binds it to a view model given the selected item and this page's Navigation.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norvilor.BTApp.Frontend.ViewModel;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LubricatorHistoryPage : ContentPage
    {
        public LubricatorHistoryPage(LubricatorListItemVM lubricator)
        {
            InitializeComponent();

            BindingContext = new LubricatorHistoryPageVM(lubricator, Navigation);
        }
    }
}
