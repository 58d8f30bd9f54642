/*
 * Declares a handler delegate that takes a sender and PropertyChangingEventArgs.
 */
namespace norvilor.BTApp.Frontend.ViewModel.Base
{
    public delegate void PropertyChangingEventHandler(object sender, PropertyChangingEventArgs e);
}
