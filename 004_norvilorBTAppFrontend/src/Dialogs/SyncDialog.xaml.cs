using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    /// <summary>
    /// Shows the progress of a synchronization; it closes when the synchronization ends and can
    /// only be left by cancelling it.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SyncDialog : DialogView
    {
        public override PresentationMode PresentationMode => PresentationMode.Popup;

        public override Size DialogSize => Size.Zero;

        public override bool IsClosable => false;

        public override string Title => ResourceLoader.Instance["SyncDialog_Title"];

        public SyncDialog()
        {
            InitializeComponent();

            BindingContext = SyncDialogVM.Instance;
        }
    }
}
