using Xamarin.Essentials;
using Xamarin.Forms;
using static norvilor.BTApp.Frontend.Localization.AppResources;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// The attributes hold resource keys for display text; All, the default value, applies no
    /// primary filter.
    /// </summary>
    public enum PrimaryFilterOptions 
    {
        [Helper.LocalizedDescription("SortFilterDialog_FilterByAllDescription")]
        All,
        [Helper.LocalizedDescription("Lubricator_Plant")]
        Plant,
        [Helper.LocalizedDescription("Lubricator_Area")]
        Area,
    }
}
