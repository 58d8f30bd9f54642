namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation;
    using System;
    using Xamarin.Forms;
    using System.Windows.Input;
    using norvilor.BTApp.Foundation.Models;

    /// <summary>
    /// ViewModel for FakeLubricatorInfoDialog
    /// </summary>
    public class FakeLubricatorInfoDialogVM : Base.VMBase
    {
        /// <summary>
        /// Occurs when [delete lubricator event].
        /// </summary>
        public event EventHandler<Lubricator> DeleteLubricatorEvent;

        /// <summary>
        /// Occurs when [save lubricator event].
        /// </summary>
        public event EventHandler<Lubricator> SaveLubricatorEvent;

        private bool displaySetPinDialog;

        /// <summary>
        /// Gets or sets the lubricator.
        /// </summary>
        /// <value>The lubricator.</value>
        public FakeLubricator Lubricator { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is broadcasting enabled.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is broadcasting enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsBroadcastingEnabled
        {
            get
            {
                // Reads and writes go straight to the lubricator object, with no property change
                // raised, and are only persisted by SaveCommand.
                return this.Lubricator.IsBroadcastEnabled;
            }
            set
            {
                this.Lubricator.IsBroadcastEnabled = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FakeLubricatorInfoDialogVM" /> class.
        /// </summary>
        /// <param name="lubricator">The lubricator.</param>
        public FakeLubricatorInfoDialogVM(FakeLubricator lubricator)
        {
            this.Lubricator = lubricator;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this FakeLubricatorInfoDialogVM should open the set PIN dialog.
        /// </summary>
        /// <value>
        ///   <c>true</c> if open set PIN dialog; otherwise, <c>false</c>.
        /// </value>
        public bool DisplaySetPinDialog
        {
            get
            {
                return this.displaySetPinDialog;
            }
            set
            {
                this.displaySetPinDialog = value;
                this.OnPropertyChanged(nameof(this.DisplaySetPinDialog));
            }
        }

        /// <summary>
        /// Gets the disconnect command.
        /// </summary>
        /// <value>The disconnect command.</value>
        public ICommand DisconnectCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Runs on the main thread, presumably because disconnecting updates bound UI
                    // state.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Disconnect only applies to the simulated adapter; with a real adapter
                        // the request is logged and ignored.
                        if (CommunicationManager.Instance.ComAdapter is FakeAdapter)
                        {
                            await (CommunicationManager.Instance.ComAdapter as FakeAdapter).DisconnectLubricator();
                        }
                        else
                        {
                            Logging.Instance.Log("Current ComAdapter is not FakeAdapter, aborting disconnect...", NLog.LogLevel.Debug);
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is fake adapter enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is fake adapter enabled; otherwise, <c>false</c>.
        /// </value>
        public bool IsFakeAdapterEnabled => CommunicationManager.Instance.ComAdapter is FakeAdapter;

        /// <summary>
        /// Gets the save command.
        /// </summary>
        /// <value>The save command.</value>
        public ICommand SaveCommand
        {
            get
            {
                return new Command(() =>
                {
                    // The adapter is updated first so listeners to SaveLubricatorEvent see the
                    // stored state.
                    FakeAdapter.Instance.UpdateFakeLubricator(this.Lubricator);
                    this.SaveLubricatorEvent?.Invoke(this, this.Lubricator);
                });
            }
        }

        /// <summary>
        /// Gets the delete command.
        /// </summary>
        /// <value>The delete command.</value>
        public ICommand DeleteCommand
        {
            get
            {
                return new Command(() =>
                {
                    // Deleting is left entirely to the event's subscriber; without one the command
                    // does nothing.
                    this.DeleteLubricatorEvent?.Invoke(this, this.Lubricator);
                });
            }
        }
    }
}
