/*
 * Defines three editor choices: Plant, Area and Point.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    public enum EditorOptions
    {
        Plant,
        Area,
        Point,
    }
}
