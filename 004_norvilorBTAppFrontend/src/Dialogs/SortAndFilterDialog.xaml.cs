/*
 * Builds the sort-and-filter page, binds it to a shared view model and refreshes that model with
 * the caller's navigation and list-page view model.
 */
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortAndFilterDialog : ContentPage
    {
        public SortAndFilterDialog(INavigation navigation, LubricatorListPageVM lvm)
        {
            InitializeComponent();
            // An existing instance is reused, keeping its state between openings; a new one is
            // made only when none exists.
            if (SortAndFilterDialogVM.Instance != null)
            {
                BindingContext = SortAndFilterDialogVM.Instance;
            }
            else
            {
                BindingContext = new SortAndFilterDialogVM();
            }
            // Both refreshes go through the static Instance rather than BindingContext.
            SortAndFilterDialogVM.Instance.RefreshList();
            SortAndFilterDialogVM.Instance.RefreshValue(navigation, lvm);
        }
    }
}
