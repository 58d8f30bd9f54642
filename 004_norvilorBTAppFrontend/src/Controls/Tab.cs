/*
 * A plain StackLayout that TabControl counts as a tab page only when its exact type is Tab.
 */
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    public class Tab : StackLayout
    {
        public Tab()
        {
        }
    }
}
