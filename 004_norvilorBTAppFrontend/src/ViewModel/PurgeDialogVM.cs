/*
 * Drives the purge dialog from the lubricator's reported state. The constructor sets the initial
 * state and subscribes to the shared communication adapter's data and connection events.
 * OnDisappearing must be called to remove those handlers again. The start and stop commands show
 * the expected state at once and send a Bluetooth command. They then wait for the acknowledgement
 * and request connection data, whose purge state arrives through the data event. Every state
 * change goes through SetPurgeState, which derives the button flags and notifies all bound
 * properties.
 */
using System.Threading.Tasks;
using System.Windows.Input;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel.Base;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// View model for the purge dialog: starts or stops a purge of the connected lubricator and
    /// follows its progress through the purge state of the received connection data.
    /// </summary>
    public class PurgeDialogVM : VMBase
    {
        private readonly INavigation navigation;
        private readonly PurgeDialog view;
        /// <summary>
        /// Used only by SendAsync to wait for the acknowledgement with a timeout.
        /// </summary>
        private readonly MultiSignalTask signalTask = new MultiSignalTask();
        private LubricatorConnectionData.ePurgeState purgeStateValue;

        public PurgeDialogVM(LubricatorConnectionData.ePurgeState purgeState, INavigation navigation, PurgeDialog view)
        {
            this.navigation = navigation;
            this.view = view;
            SetPurgeState(purgeState);

            // Removing before adding keeps this instance from being subscribed twice; handlers of
            // an earlier instance stay attached until its own OnDisappearing runs.
            CommunicationManager.Instance.ComAdapter.NewDataReceived -= ComAdapter_NewDataReceived;
            CommunicationManager.Instance.ComAdapter.NewDataReceived += ComAdapter_NewDataReceived;
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -= ComAdapter_LubricatorConnectionChanged;
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged += ComAdapter_LubricatorConnectionChanged;
        }

        #region Properties

        /// <summary>
        /// The three run states are the purge in progress; each one is a third of the bar.
        /// </summary>
        private bool IsPurging => purgeStateValue == LubricatorConnectionData.ePurgeState.Run1
            || purgeStateValue == LubricatorConnectionData.ePurgeState.Run2
            || purgeStateValue == LubricatorConnectionData.ePurgeState.Run3;

        /// <summary>
        /// Idle shows no text, Finished and Canceled their own texts, and every other state, the
        /// three run states included, the start text.
        /// </summary>
        public string PurgeState
        {
            get
            {
                switch (purgeStateValue)
                {
                    case LubricatorConnectionData.ePurgeState.Finished:
                        return ResourceLoader.Instance["PurgeState_Finish"];
                    case LubricatorConnectionData.ePurgeState.Canceled:
                        return ResourceLoader.Instance["PurgeStatus_Cancel"];
                    case LubricatorConnectionData.ePurgeState.Idle:
                        return string.Empty;
                    default:
                        return ResourceLoader.Instance["PurgeStatus_Start"];
                }
            }
        }

        /// <summary>
        /// Only Canceled is drawn red; every other state, Idle included, is green.
        /// </summary>
        public Color PurgeStatusColor => purgeStateValue == LubricatorConnectionData.ePurgeState.Canceled ? GetColor("NorvilorRed") : GetColor("LightGreen");

        /// <summary>
        /// Run1 gives 0.333 and Run2 0.667, Run3 and Finished fill the bar, and Idle, Canceled and
        /// any other state empty it.
        /// </summary>
        public double PurgeProgressPercentage
        {
            get
            {
                switch (purgeStateValue)
                {
                    case LubricatorConnectionData.ePurgeState.Run1:
                        return 1.0 / 3;
                    case LubricatorConnectionData.ePurgeState.Run2:
                        return 2.0 / 3;
                    case LubricatorConnectionData.ePurgeState.Run3:
                    case LubricatorConnectionData.ePurgeState.Finished:
                        return 1.0;
                    default:
                        return 0.0;
                }
            }
        }

        /// <summary>
        /// These setters raise no change; SetPurgeState sets both flags and then notifies them, so
        /// they are kept in step only when changed through it.
        /// </summary>
        public bool IsStartButtonEnabled { get; set; }

        public bool IsStopButtonEnabled { get; set; }

        public Color StartButtonColor => IsStartButtonEnabled ? GetColor("NorvilorRed") : GetColor("LightGray");

        public Color StopButtonColor => IsStopButtonEnabled ? GetColor("NorvilorRed") : GetColor("LightGray");

        #endregion Properties

        #region Commands

        /// <summary>
        /// Start shows Run1 and stop shows Canceled before the lubricator answers, which also swaps
        /// the enabled button at once.
        /// </summary>
        public ICommand StartPurgeCommand => new Command(async () => await SendAsync(BTCommand.Purge, LubricatorConnectionData.ePurgeState.Run1));

        public ICommand StopPurgeCommand => new Command(async () => await SendAsync(BTCommand.PurgeCancel, LubricatorConnectionData.ePurgeState.Canceled));

        #endregion Commands

        /// <summary>
        /// Stops following the lubricator's data once the dialog is closed.
        /// </summary>
        public void OnDisappearing()
        {
            CommunicationManager.Instance.ComAdapter.NewDataReceived -= ComAdapter_NewDataReceived;
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -= ComAdapter_LubricatorConnectionChanged;
        }

        /// <summary>
        /// Shows the expected state at once, then waits up to 3 seconds for the acknowledgement and
        /// asks for the connection data, whose purge state replaces the expected one.
        /// </summary>
        private async Task SendAsync(BTCommand command, LubricatorConnectionData.ePurgeState expectedState)
        {
            SetPurgeState(expectedState);
            await DataTransfer.Instance.SendAsync(new BTData(command));
            // The add and remove delegates attach the handler to the acknowledgement event only
            // for this wait; only an event carrying BTCommand.Ack ends it before the 3-second
            // token.
            await signalTask.WaitForEventAsync<BTCommand>(
                handler => DataTransfer.Instance.AckReceivedEvent += handler,
                handler => DataTransfer.Instance.AckReceivedEvent -= handler,
                e => e == BTCommand.Ack,
                signalTask.GetTimeoutSecondsToken(3));
            // The answer comes back through NewDataReceived, whose purge state then replaces the
            // expected one set above.
            CommunicationManager.Instance.ComAdapter.GetConnectionData();
        }

        /// <summary>
        /// A purge needs the connection, so the dialog closes when it is lost.
        /// </summary>
        private void ComAdapter_LubricatorConnectionChanged(object sender, LubricatorConnectionState e)
        {
            // Any other connection state leaves the dialog open.
            if (e == LubricatorConnectionState.NotConnected)
            {
                DialogHandler.CloseDialog(view, navigation);
            }
        }

        private void ComAdapter_NewDataReceived(object sender, LubricatorConnectionData e)
        {
            // Data events come from the Bluetooth side, so the state and its notifications are
            // applied on the main thread; the constructor and SendAsync call SetPurgeState on
            // their own thread.
            Device.BeginInvokeOnMainThread(() => SetPurgeState(e.PurgeState));
        }

        private void SetPurgeState(LubricatorConnectionData.ePurgeState state)
        {
            purgeStateValue = state;
            IsStartButtonEnabled = !IsPurging;
            IsStopButtonEnabled = IsPurging;
            OnPropertyChanged(nameof(PurgeState));
            OnPropertyChanged(nameof(PurgeStatusColor));
            OnPropertyChanged(nameof(PurgeProgressPercentage));
            OnPropertyChanged(nameof(IsStartButtonEnabled));
            OnPropertyChanged(nameof(IsStopButtonEnabled));
            OnPropertyChanged(nameof(StartButtonColor));
            OnPropertyChanged(nameof(StopButtonColor));
        }

        /// <summary>
        /// A missing resource key or a value that is not a Color gives Color.Default.
        /// </summary>
        private static Color GetColor(string key)
        {
            return Application.Current.Resources.TryGetValue(key, out object color) && color is Color ? (Color)color : Color.Default;
        }
    }
}
