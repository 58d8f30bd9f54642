/*
 * Defines what a dialog's content supplies: its presentation mode, size, whether it can be closed,
 * its title, and a callback for when it disappears.
 */
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend
{
    public interface IDialogConfiguration
    {
        void OnDialogDisappearing();

        PresentationMode PresentationMode { get; }
        Size DialogSize { get; }
        bool IsClosable { get; }
        string Title { get; }
    }

    public enum PresentationMode
    {
        Default,
        FullScreen,
        Popup
    }
}
