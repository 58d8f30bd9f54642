/*
 * A horizontal row that holds TabButtons; TabControl reads its buttons from the first such child.
 */
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    public class TabButtonCollection : StackLayout
    {
        public TabButtonCollection()
        {
            Orientation = StackOrientation.Horizontal;
        }
    }
}
