using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Root of every dialog: DialogHandler wraps it in a DialogContentPage, which reads the
    /// configuration below.
    /// </summary>
    public abstract class DialogView : ContentView, IDialogConfiguration
    {
        public virtual PresentationMode PresentationMode => PresentationMode.Default;

        /// <summary>
        /// Size.Zero leaves the dialog at its requested size.
        /// </summary>
        public virtual Size DialogSize => Size.Zero;

        public virtual bool IsClosable => true;

        public virtual string Title => string.Empty;

        /// <summary>
        /// Called by DialogHandler once the dialog has been closed.
        /// </summary>
        public virtual void OnDialogDisappearing()
        {
        }
    }
}
