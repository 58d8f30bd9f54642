/*
 * Dialog for a purge state: the constructor loads the XAML, then builds a PurgeDialogVM from the
 * given state and makes it the binding context, and the dialog's disappearing event is passed on
 * to that view model.
 */
using Foundation = norvilor.BTApp.Foundation;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Dialogs
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PurgeDialog : DialogView
    {
        #region Attributes

        /// <summary>
        /// Set by SetBindingContext, which the constructor always calls, so it is non-null once
        /// construction finishes.
        /// </summary>
        private PurgeDialogVM dialogVM;

        #endregion Attributes

        #region Construction

        public PurgeDialog(Foundation.Models.LubricatorConnectionData.ePurgeState ePurgeState)
        {
            InitializeComponent();
            SetBindingContext(ePurgeState);
        }

        #endregion Construction

        #region Properties

        #region Overrides

        public override PresentationMode PresentationMode => PresentationMode.Default;
        public override Size DialogSize => Size.Zero;
        public override bool IsClosable => true;
        public override string Title => ResourceLoader.Instance["PurgeView_Title"];

        #endregion Overrides

        #endregion Properties

        #region Public

        /// <summary>
        /// Each call creates a new view model with this dialog's Navigation and the dialog itself,
        /// replacing the previous one and its bindings.
        /// </summary>
        public void SetBindingContext(Foundation.Models.LubricatorConnectionData.ePurgeState ePurgeState)
        {
            this.dialogVM = new PurgeDialogVM(ePurgeState, this.Navigation, this);
            this.BindingContext = this.dialogVM;
        }

        /// <summary>
        /// Forwards only to the view model from the latest SetBindingContext call.
        /// </summary>
        public override void OnDialogDisappearing()
        {
            this.dialogVM.OnDisappearing();
        }

        #endregion Public
    }
}
