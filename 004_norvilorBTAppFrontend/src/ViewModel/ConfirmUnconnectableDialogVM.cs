namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Frontend.Dialogs;
    using norvilor.BTApp.Frontend.Helper;
    using System.Windows.Input;
    using Xamarin.Forms;

    /// <summary>
    /// ViewModel for ConfirmUnconnectableDialog
    /// </summary>
    public class ConfirmUnconnectableDialogVM : Base.VMBase
    {
        /// <summary>
        /// The navigation object
        /// </summary>
        private INavigation navigation;

        /// <summary>
        /// The view object
        /// </summary>
        private ConfirmUnconnectableDialog view;

        /// <summary>
        /// The title
        /// </summary>
        private string title;

        /// <summary>
        /// The content
        /// </summary>
        private string content;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfirmUnconnectableDialogVM" /> class.
        /// </summary>
        /// <param name="navi">The navigation.</param>
        /// <param name="view">The dialog view.</param>
        public ConfirmUnconnectableDialogVM(INavigation navi, ConfirmUnconnectableDialog view)
        {
            this.view = view;
            this.navigation = navi;
            // This dialog shows no title, only the content text.
            this.Title = string.Empty;
            // The resource key is spelled as it stands; renaming it here requires renaming it in
            // the resources too.
            this.Content = ResourceLoader.Instance["ConfirmUnconnectalbleDialog_Content"];
        }

        /// <summary>
        /// Gets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                this.title = value;
                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        /// <summary>
        /// Gets the content.
        /// </summary>
        /// <value>The content.</value>
        public string Content
        {
            get
            {
                return this.content;
            }

            set
            {
                this.content = value;
                this.OnPropertyChanged(nameof(this.Content));
            }
        }

        /// <summary>
        /// Gets the confirm unconnectable command.
        /// </summary>
        /// <value>The confirm unconnectable command.</value>
        public ICommand ConfirmUnconnectableCmd
        {
            get
            {
                return new Command(() =>
                {
                    // The dialog only informs, so confirming just closes it.
                    DialogHandler.CloseDialog(this.view, this.navigation);
                });
            }
        }

        /// <summary>
        /// Called when [disappearing].
        /// </summary>
        public void OnDisappearing()
        {
        }
    }
}
