/*
 * Declares a popup dialog whose title comes from the "SortDialog_Title" resource and which can be
 * closed. The constructor builds its XAML and then sets a SortDialogVM, given the navigation and
 * the dialog itself, as binding context.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SortDialog : DialogView
    {
        public override PresentationMode PresentationMode => PresentationMode.Popup;

        public override Size DialogSize => Size.Zero;

        public override bool IsClosable => true;

        public override string Title { get => ResourceLoader.Instance["SortDialog_Title"]; }

        public SortDialog()
        {
            InitializeComponent();
#pragma warning disable BTA002 // Unawaited Task
            // Setting the context after InitializeComponent means the XAML-declared bindings
            // resolve against an existing element tree.
            BindingContext = new SortDialogVM(Navigation, this);
#pragma warning restore BTA002 // Unawaited Task
        }

        /// <summary>
        /// Nothing is released or saved when the dialog disappears.
        /// </summary>
        public override void OnDialogDisappearing()
        {

        }
    }
}
