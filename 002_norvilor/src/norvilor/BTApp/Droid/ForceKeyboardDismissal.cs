using Android.Content;
using Android.Views.InputMethods;
using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.ForceKeyboardDismissal))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// Hides the soft keyboard of the activity's window through the input method manager.
    /// </summary>
    public class ForceKeyboardDismissal : IForceKeyboardDismissal
    {
        public void DismissKeyboard()
        {
            var activity = MainActivity.Instance;
            var inputMethodManager = activity.GetSystemService(Context.InputMethodService) as InputMethodManager;
            inputMethodManager?.HideSoftInputFromWindow(activity.Window.DecorView.WindowToken, HideSoftInputFlags.None);
        }
    }
}
