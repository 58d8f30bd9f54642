/*
 * Defines two sort keys, by Id or by last time received, each tagged with a LocalizedDescription
 * key.
 */
using Xamarin.Essentials;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public enum SortCriteria{
        [Helper.LocalizedDescription("SortFilterDialog_SortByIdDescription")]
        Id,
        [Helper.LocalizedDescription("SortFilterDialog_SortByLastTimeReceivedDescription")]
        LastTimeReceived
    }
}
