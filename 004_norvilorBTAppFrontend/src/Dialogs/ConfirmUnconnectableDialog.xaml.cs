/*
 * Shows a popup whose bound view model, a ConfirmUnconnectableDialogVM, is built in the
 * constructor right after InitializeComponent and receives the dialog's Navigation and the dialog
 * itself. The title comes from that view model. When the dialog disappears, the view model's
 * OnDisappearing runs.
 */
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norvilor.BTApp.Frontend.Helper;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmUnconnectableDialog : DialogView
    {
        private ConfirmUnconnectableDialogVM viewModel;

        public override PresentationMode PresentationMode => PresentationMode.Popup;

        public override Size DialogSize => Size.Zero;

        public override bool IsClosable => true;

        /// <summary>
        /// Reads the view model, which is null until SetBindingContext has run in the constructor.
        /// </summary>
        public override string Title => viewModel.Title;

        public ConfirmUnconnectableDialog()
        {
            InitializeComponent();

            SetBindingContext();
        }

        private void SetBindingContext()
        {
            viewModel = new ConfirmUnconnectableDialogVM(Navigation, this);
            BindingContext = viewModel;
        }

        public override void OnDialogDisappearing()
        {
            viewModel.OnDisappearing();
        }
    }
}
