/*
 * Shows a closable dialog with a localized title, bound to one shared view model that receives the
 * connection data, the navigation and the dialog itself.
 */
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Frontend.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InitLubConfigDialog : DialogView
    {
        public override PresentationMode PresentationMode
        {
            get { return PresentationMode.Default; }
        }

        public override Size DialogSize => new Size();

        public override bool IsClosable => true;

        public override string Title
        {
            get { return ResourceLoader.Instance["InitLubConfig_Title"]; }
        }

        public InitLubConfigDialog(LubricatorConnectionData connectionData)
        {
            InitializeComponent();
            // Runs after InitializeComponent so the XAML bindings already exist when the view
            // model becomes the binding context.
            SetBindingContext(connectionData);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Any context set from outside, including one inherited from a parent, is replaced by
            // the shared view model.
            BindingContext = ViewModel.InitLubConfigDialogVM.Instance;
        }

        public void SetBindingContext(LubricatorConnectionData data)
        {
            ViewModel.InitLubConfigDialogVM.Instance.SetInitLubConfigDialogData(data, Navigation, this);
            BindingContext = ViewModel.InitLubConfigDialogVM.Instance;
        }
        public override void OnDialogDisappearing()
        {

        }

    }
}
