/*
 * Shows a closable popup dialog whose title and XAML bindings both come from the shared
 * LubricatorDetailPageVM instance.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Editor : DialogView
    {
        public override PresentationMode PresentationMode => PresentationMode.Popup;
        public override Size DialogSize => Size.Zero;
        public override bool IsClosable => true;

        public override string Title => LubricatorDetailPageVM.Instance.EditDialogTitle;

        public Editor()
        {
            InitializeComponent();

            // Every Editor binds to the same singleton instance, so its bindings read and write
            // shared state rather than a per-dialog copy.
            BindingContext = LubricatorDetailPageVM.Instance;
        }

        public override void OnDialogDisappearing() { }
    }
}
