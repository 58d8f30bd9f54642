/*
 * Defines the primary filter choices All, Plant and Area, each tagged with a
 * Helper.LocalizedDescription key string.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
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
