/*
 * Lists the menu entries as enum values, with None first so it is the default zero value.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public enum MenuItems
    {
        None,
        Overview,
        Settings,
        Customer,
        Logout,
        FAQ,
        TermsAndConditions,
        Imprints,
        Website,
        Privacy
    }
}
