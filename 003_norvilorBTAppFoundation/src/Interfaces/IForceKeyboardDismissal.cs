/*
 * Platform hook that hides the on-screen keyboard when called.
 */
namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface IForceKeyboardDismissal
    {
        void DismissKeyboard();
    }
}
