using norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    /// <summary>
    /// Asks before switching the connected lubricator on or off.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmOnOffDialog : DialogView
    {
        private readonly ConfirmOnOffDialogVM viewModel;

        public override PresentationMode PresentationMode => PresentationMode.Popup;

        public override Size DialogSize => Size.Zero;

        public override bool IsClosable => true;

        public override string Title => viewModel.Title;

        /// <param name="status">the lubricator's current state; it decides between on and off</param>
        public ConfirmOnOffDialog(LubricatorStatus? status)
        {
            InitializeComponent();

            viewModel = new ConfirmOnOffDialogVM(status, Navigation, this);
            BindingContext = viewModel;
        }

        public override void OnDialogDisappearing()
        {
            viewModel.OnDisappearing();
        }
    }
}
