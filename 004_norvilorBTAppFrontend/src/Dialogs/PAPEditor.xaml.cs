using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    /// <summary>
    /// Edits plant, area and point of the lubricator on the detail page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PAPEditor : DialogView
    {
        public override PresentationMode PresentationMode => PresentationMode.Popup;

        public override Size DialogSize => Size.Zero;

        public override bool IsClosable => true;

        public override string Title => ResourceLoader.Instance["PAPEditor_Title"];

        public PAPEditor()
        {
            InitializeComponent();

            // Shares the detail page's view model, which holds the selected location and saves it.
            BindingContext = LubricatorDetailPageVM.Instance;
        }
    }
}
