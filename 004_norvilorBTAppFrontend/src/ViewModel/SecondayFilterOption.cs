/*
 * Defines the secondary filter choices, each tagged with a Helper.LocalizedDescription key. Apart
 * from All, the values pair received and not-received states for now, the last 24 hours and the
 * last 7 days.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public enum SecondayFilterOption
    {
        /// <summary>
        /// All uses the same description key as PrimaryFilterOptions.All, so both share one
        /// description.
        /// </summary>
        [Helper.LocalizedDescription("SortFilterDialog_FilterByAllDescription")]
        All,
        [Helper.LocalizedDescription("SecondaryFilterOption_CurrentlyReceivable")]
        CurrentlyReceivable,
        [Helper.LocalizedDescription("SecondaryFilterOption_CurrentlyNotReceivable")]
        CurrentlyNotReceivable,
        [Helper.LocalizedDescription("SecondaryFilterOption_DuringLast24HoursReceived")]
        DuringLast24HoursReceived,
        [Helper.LocalizedDescription("SecondaryFilterOption_DuringLast24HoursNotReceived")]
        DuringLast24HoursNotReceived,
        [Helper.LocalizedDescription("SecondaryFilterOption_DuringLast7DaysReceived")]
        DuringLast7DaysReceived,
        [Helper.LocalizedDescription("SecondaryFilterOption_DuringLast7DaysNotReceived")]
        DuringLast7DaysNotReceived
    }
}
