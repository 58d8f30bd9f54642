namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation;
    using norvilor.BTApp.Foundation.BTConnection;
    using norvilor.BTApp.Frontend.Dialogs;
    using norvilor.BTApp.Frontend.Helper;
    using System;
    using System.Windows.Input;
    using Xamarin.Forms;

    /// <summary>
    /// ViewModel for ConfirmOnOffDialog
    /// </summary>
    public class ConfirmOnOffDialogVM : Base.VMBase
    {
        /// <summary>
        /// The navigation object
        /// </summary>
        private INavigation navigation;

        /// <summary>
        /// The view object
        /// </summary>
        private ConfirmOnOffDialog view;

        /// <summary>
        /// The status object
        /// </summary>
        private LubricatorStatus? status;

        /// <summary>
        /// The bt data object
        /// </summary>
        private BTData btData;

        /// <summary>
        /// The signal task command object
        /// </summary>
        private MultiSignalTask signalTaskCmd;

        /// <summary>
        /// The title
        /// </summary>
        private string title;

        /// <summary>
        /// The content
        /// </summary>
        private string content;

        /// <summary>
        /// The busy flag
        /// </summary>
        private bool isbusy;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfirmOnOffDialogVM" /> class.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <param name="navi">The navigation.</param>
        /// <param name="view">The dialog view.</param>
        public ConfirmOnOffDialogVM(LubricatorStatus? status, INavigation navi, ConfirmOnOffDialog view)
        {
            this.view = view;
            this.navigation = navi;
            this.status = status;
            this.Title = ResourceLoader.Instance["ConfirmOnOffDialog_Title"];
            this.signalTaskCmd = new MultiSignalTask();
            this.IsBusy = false;

            // A lubricator reported as Ok is offered a stop request; any other status, including
            // null, is offered a start request.
            if (status == LubricatorStatus.Ok)
            {
                this.Content = ResourceLoader.Instance["ConfirmOnOffDialog_ContentOFF"];
                this.btData = new BTData(BTCommand.Off, BTDataType.TotalVolume, null);
            }
            else
            {
                this.Content = ResourceLoader.Instance["ConfirmOnOffDialog_ContentON"];
                this.btData = new BTData(BTCommand.On, BTDataType.TotalVolume, null);
            }

            this.CanExecuteTap = true;
            // This subscription lives on the shared adapter, so OnDisappearing must run to drop
            // it, or the view model stays reachable.
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged += this.ComAdapter_LubricatorConnectionChanged;
        }

        /// <summary>
        /// Handles the LubricatorConnectionChanged event of the com-adapter control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="LubricatorConnectionState" /> instance containing the event data.</param>
        private void ComAdapter_LubricatorConnectionChanged(object sender, Foundation.Support.LubricatorConnectionState e)
        {
            // A lost connection closes the dialog at once, since a confirm could no longer reach
            // the lubricator.
            if (e == Foundation.Support.LubricatorConnectionState.NotConnected)
            {
                DialogHandler.CloseDialog(this.view, this.navigation);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this is IsBusy.
        /// </summary>
        /// <value>
        /// <c>true</c> if the page is busy; otherwise, <c>false</c>.
        /// </value>
        public bool IsBusy
        {
            get
            {
                return this.isbusy;
            }

            set
            {
                this.isbusy = value;
                this.OnPropertyChanged(nameof(this.IsBusy));
            }
        }

        /// <summary>
        /// Gets the confirm on off command.
        /// </summary>
        /// <value>The confirm on off command.</value>
        public ICommand ConfirmOnOffCmd
        {
            get
            {
                return new Command(async () =>
                {
                    // Blocks a second tap while a send is in flight; the flag is only reset after
                    // the dialog closes.
                    if (this.CanExecuteTap)
                    {
                        await this.ConfirmOnOffAction();
                    }
                });
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can execute tap.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance can execute tap; otherwise, <c>false</c>.
        /// </value>
        private bool CanExecuteTap { get; set; }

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
        /// Called when [disappearing]. Unsubscribe Events
        /// </summary>
        public void OnDisappearing()
        {
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -= this.ComAdapter_LubricatorConnectionChanged;
        }

        /// <summary>
        /// Confirms the on off action.
        /// </summary>
        private async System.Threading.Tasks.Task ConfirmOnOffAction()
        {
            this.IsBusy = true;
            // Set before any await so a quick double tap cannot send the command twice.
            this.CanExecuteTap = false;

            await DataTransfer.Instance.SendAsync(this.btData);
            // Waits at most three seconds for an acknowledgement; the result is not checked, so a
            // timeout still falls through to close the dialog.
            await this.signalTaskCmd.WaitForEventAsync<BTCommand>(
                ev => DataTransfer.Instance.AckReceivedEvent += ev,
                ev => DataTransfer.Instance.AckReceivedEvent -= ev,
                e => e == BTCommand.Ack,
                this.signalTaskCmd.GetTimeoutSecondsToken(3));

            // A one second pause gives the lubricator time to change state before its connection
            // data is requested again.
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(1));

            // Refreshes the status so the calling view shows the new on/off state.
            CommunicationManager.Instance.ComAdapter.GetConnectionData();

            DialogHandler.CloseDialog(this.view, this.navigation);
            this.IsBusy = false;
            this.CanExecuteTap = true;
        }
    }
}
