/*
 * Repaints the background whenever IsEnabled changes by looking up a color from the application's
 * resources.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    /// <summary>
    /// Button that shows whether it can be pressed: red when enabled, light gray when not.
    /// </summary>
    public class CustomButton : Button
    {
        public CustomButton()
        {
            // Sets the starting color, since the override below only reacts to later changes.
            UpdateBackgroundColor();
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == IsEnabledProperty.PropertyName)
            {
                UpdateBackgroundColor();
            }
        }

        private void UpdateBackgroundColor()
        {
            var key = IsEnabled ? "NorvilorRed" : "LightGray";
            // With no running application, a missing key or a resource that is not a Color, the
            // background is left unchanged.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out object color) && color is Color)
            {
                BackgroundColor = (Color)color;
            }
        }
    }
}
