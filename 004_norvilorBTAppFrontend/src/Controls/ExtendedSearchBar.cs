/*
 * A SearchBar subclass that adds no members of its own.
 */
using Xamarin.Forms;


namespace norvilor.BTApp.Frontend.Controls
{
    public class ExtendedSearchBar : SearchBar
    {
        public ExtendedSearchBar()
        {
        }
    }
}
