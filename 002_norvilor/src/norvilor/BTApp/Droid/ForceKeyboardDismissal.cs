using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.ForceKeyboardDismissal))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// Nothing to do: this head shows no soft keyboard.
    /// </summary>
    public class ForceKeyboardDismissal : IForceKeyboardDismissal
    {
        public void DismissKeyboard()
        {
        }
    }
}
