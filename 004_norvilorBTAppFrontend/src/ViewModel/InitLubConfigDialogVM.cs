/*
 * Drives the first-time configuration dialog for a lubricator. It collects plant, area, point, a
 * four-character PIN and a run period in weeks or months, and enables OK only when all of them
 * pass validation. SetInitLubConfigDialogData must be called before each showing, because the
 * single shared instance keeps its fields between dialogs and needs the connection data,
 * navigation and view it later closes. Property setters feed CheckComplete, which also packs a
 * valid period into the connection data. The OK command sends the PIN, writes the location over
 * Bluetooth, waits for acknowledgements with short timeouts and closes the dialog; a disconnect
 * closes it early.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// Eigenschaften für den Dialog zur Erstkonfiguration eines Schmierstoffgebers
    /// </summary>
    public class InitLubConfigDialogVM: VMBase
    {
       /// <summary>
       /// Guards lazy creation in Instance so that concurrent first reads still produce one shared
       /// view model.
       /// </summary>
       private static readonly object singletonLock = new object();
        private static InitLubConfigDialogVM _instance = null;

        public static InitLubConfigDialogVM Instance
        {
            get
            {
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new InitLubConfigDialogVM();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// Receives the packed SetPeriod from IsTimeSettingInvalid and the location from the OK
        /// command before the command passes it to SetData.
        /// </summary>
        private LubricatorConnectionData ConnectionData;

        /// <summary>
        /// Loaded by MAC address when the dialog data is set; the OK command assigns the user's
        /// area to it if it has none.
        /// </summary>
        private Lubricator Lubricator;

        private INavigation navigation;
        private InitLubConfigDialog view;

        /// <summary>
        /// Task für das Abarbeiten von Signalen via BT
        /// </summary>
        private MultiSignalTask SignalTaskCmd;

        /// <summary>
        /// Task für das Abarbeiten von Signalen durch Datenabgleich
        /// </summary>
        private MultiSignalTask SignalTaskData;

        private bool isOkEnabled;

        private string initPlant;

        private string initArea;

        private string initPoint;


        #region Konstruktor

        private InitLubConfigDialogVM()
        {
            SignalTaskCmd = new MultiSignalTask();
            SignalTaskData = new MultiSignalTask();

        }
        #endregion Konstruktor

        /// <summary>
        /// Setzt die Daten für den Dialog abhängig vom Schmierstoffgeber
        /// </summary>
        /// <param name="connectionData">Verbindungsdaten des Schmierstoffgebers</param>
        /// <param name="navi">Navigation</param>
        /// <param name="configView">Dialogreferenz, um den Dialog per Code zu schließen</param>
        public void SetInitLubConfigDialogData(LubricatorConnectionData connectionData, INavigation navi, InitLubConfigDialog configView)
        {
            view = configView;
            ConnectionData = connectionData;
            Lubricator = LubricatorAccess.Shared.Get(connectionData.MacAddress);
            navigation = navi;

            // Written to the field, not the property, so no validation or notification runs here;
            // the InitPoint reset below triggers CheckComplete, which then sees the empty PIN.
            newPinValue = ""; 

            // A stored period of zero means none is set, so the editor starts empty with no unit
            // selected.
            if (ConnectionData.SetPeriod != 0)
            {
                EditNumericvalue = ConnectionData.SetPeriod.GetRuntimeValue().ToString();
                // The index is the unit's position in the two-entry list, 0 for WEEKS and 1 for
                // MONTHS, or -1 if the stored unit is neither.
                SelectedIndex = BaseUnitULTRADevice.IndexOf(((RunTimeBaseUnit) ConnectionData.SetPeriod.GetRuntimeBase()));
            }
            else
            {
                EditNumericvalue = "";
                SelectedIndex = -1;
            }
            // Plant and area are not cleared, so values from the previous dialog remain; resetting
            // the point goes through its setter and leaves OK disabled.
            InitPoint = "";
            IsBusy = false;
            // Subscribed on every call and removed on disconnect or after OK; a new delegate for
            // the same method on this instance compares equal, so removing it first keeps a
            // dialog closed without OK from leaving a second subscription.
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -=
                new System.EventHandler<LubricatorConnectionState>(this.ComAdapter_LubricatorConnectionChanged);
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged +=
                new System.EventHandler<LubricatorConnectionState>(this.ComAdapter_LubricatorConnectionChanged);
        }

        /// <summary>
        /// Only a change to NotConnected is handled: the handler unsubscribes itself and closes the
        /// dialog, so a lost connection does not leave the form open; other states are ignored.
        /// </summary>
        private void ComAdapter_LubricatorConnectionChanged(object sender, LubricatorConnectionState e)
        {
            if (e == LubricatorConnectionState.NotConnected)
            {
                CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -=
                    new System.EventHandler<LubricatorConnectionState>(
                        this.ComAdapter_LubricatorConnectionChanged);
                DialogHandler.CloseDialog(view, navigation);
            }
        }

        /// <summary>
        /// Prüft die Eingabefelder auf Eigenschaften, die vor der Bestätigung des Dialogs erfüllt sein müssen.
        /// Falls die Bedingungen erfüllt sind, wird OK im Dialog aktiviert.
        /// </summary>
        private void CheckComplete()
        {
                // OK needs non-blank plant, area and point, a PIN of exactly four characters that
                // is not all whitespace, and a valid period; a null PIN fails through the
                // null-conditional comparison. Because of short-circuiting, IsTimeSettingInvalid,
                // with its message box and SetPeriod write, runs only once all earlier checks
                // pass.
                if (string.IsNullOrWhiteSpace(InitPlant) ||
                    string.IsNullOrWhiteSpace(InitArea) ||
                    string.IsNullOrWhiteSpace(InitPoint) ||
                    newPinValue?.Length!=4||
                    string.IsNullOrWhiteSpace(newPinValue) || IsTimeSettingInvalid())

                {
                    IsOkEnabled = false;
                    return;
                }
                else IsOkEnabled = true;
        }
        
        /// <summary>
        /// Returns false only when the text parses as an integer within range for the selected
        /// unit, 1 to 26 for weeks or 1 to 12 for months. Empty text, the OFF unit or any other
        /// unit returns true. A valid entry is also stored in the connection data, and an
        /// out-of-range entry posts an info message.
        /// </summary>
        private bool IsTimeSettingInvalid()
        {
            if (!string.IsNullOrWhiteSpace(editNumericvalue) && selectedRuntimeBaseUnit!=(int)RunTimeBaseUnit.OFF)
            {
                bool isInValidRange=false;
                int value;
                if (int.TryParse(editNumericvalue, out value))
                {
                    if (SelectedRuntimeBaseUnit==(int)RunTimeBaseUnit.WEEKS) isInValidRange = (value>0 && value<=26);
                    else
                if (SelectedRuntimeBaseUnit==(int)RunTimeBaseUnit.MONTHS) isInValidRange = (value >0 && value <= 12);
                }
                if (isInValidRange)
                {
                    // The unit goes into the top two bits and the count into the low six, and the
                    // largest allowed count of 26 fits below 64. For a unit value u and the text
                    // "12", SetPeriod becomes (u << 6) | 12.
                    ConnectionData.SetPeriod = (byte)(SelectedRuntimeBaseUnit << 6);
                    ConnectionData.SetPeriod |= (byte)int.Parse(editNumericvalue);
                    return false;
                }
                else
                {
                    // The message is queued on the UI thread and not awaited, so the method
                    // returns true at once while the box is shown.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                    await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"],
                    ResourceLoader.Instance["SetPeriodEditor_ValidationError"],
                    ResourceLoader.Instance["Ok"]);
                    });
                }
            }
            return true;
        }
        #region Eigenschaftenbindung an die View

        /// <summary>
        /// True, wenn der OK Button aktiv ist
        /// </summary>
        public bool IsOkEnabled
        {
            get { return isOkEnabled; }
            set
            {
                isOkEnabled = value;
                OnPropertyChanged(nameof(IsOkEnabled));
            }
        }

        /// <summary>
        /// Anlage, in der der Schmierstoffgeber verbaut ist
        /// </summary>
        public string InitPlant
        {
            get { return initPlant; }
            set
            {
                initPlant = value;
                CheckComplete();
                OnPropertyChanged(nameof(InitPlant));
            }
        }

        public string InitArea
        {
            get { return initArea; }
            set
            {
                initArea = value;
                CheckComplete();
                OnPropertyChanged(nameof(InitArea));
            }
        }

        public string InitPoint
        {
            get { return initPoint; }
            set
            {
                initPoint = value;
                OnPropertyChanged(nameof(InitPoint));
                CheckComplete();
            }
        }

        /// <summary>
        /// Indiziert die zur Basiseinheit passende Platzhalter für die Arbeitszeitpunkt Eingabezeile
        /// </summary>
        private int selectedIndex;

        /// <summary>
        /// Holds the picker position; setting it does not change SelectedRuntimeBaseUnit, which is
        /// the value the period check and packing use.
        /// </summary>
        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                selectedIndex = value;
                OnPropertyChanged(nameof(SelectedIndex));
            }
        }


        private byte selectedRuntimeBaseUnit;
        /// <summary>
        /// Raises no change notification; it reruns the period check and then CheckComplete, so a
        /// unit change can store or reject the current count.
        /// </summary>
        public byte SelectedRuntimeBaseUnit
        {
            get { return selectedRuntimeBaseUnit; }

            set
            {
                selectedRuntimeBaseUnit = value;
                IsTimeSettingInvalid();
                CheckComplete();
            }

        }

        /// <summary>
        /// A new two-entry list is built on every read; IndexOf in SetInitLubConfigDialogData still
        /// works because enum values compare by value.
        /// </summary>
        public List<RunTimeBaseUnit> BaseUnitULTRADevice => new List<RunTimeBaseUnit>()
        { RunTimeBaseUnit.WEEKS, RunTimeBaseUnit.MONTHS };

        private string editNumericvalue;

        public string EditNumericvalue
        {
            get { return editNumericvalue; }
            set
            {
                // Identical text is ignored, so setting the same value again neither notifies nor
                // revalidates.
                if (editNumericvalue != value)
                {
                    editNumericvalue = value;
                    OnPropertyChanged(nameof(EditNumericvalue));
                    IsTimeSettingInvalid();
                    CheckComplete();
                }
            }
        }

        private string newPinValue;

        public string NewPinValue
        {
            get { return newPinValue;}
            set
            {
                newPinValue = value;
                CheckComplete();
                OnPropertyChanged(nameof(NewPinValue));
            }
        }

        private bool isBusy;
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            set
            {
                if (this.isBusy != value)
                {
                    this.isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }
        #endregion Eigenschaftenbindung an die View

        #region Befehlsbindung
        /// <summary>
        /// Command für den OK Button
        /// </summary>
        public ICommand InitConfigCommand => new Command(async () =>
        {

            // The chosen plant, area and point must not already be used within the user's area. On
            // a clash the point is cleared, which also disables OK through its setter, and the
            // command stops.
            if (LubricatorAccess.Shared.IsLocationAlreadyInUse(UserDataAccess.GetUser.UserModel.AreaId, InitPlant, InitArea, InitPoint))
            {
                await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"],
                        ResourceLoader.Instance["Editor_AlreadyExistingValues"],
                        ResourceLoader.Instance["Ok"]);
                InitPoint = "";
                return;
            }
            
            // The PIN is handed to DataTransfer before the pin status call, and OK is disabled so
            // the command cannot be started again during the exchange.
            DataTransfer.Instance.Pin = newPinValue;
            IsOkEnabled = false;
            IsBusy = true;
            SetPinDialogVM.PinDialogVM.Instance_PinStatusEvent(this,PinStatus.UserInput);
            // Waits up to two seconds for an Ack from DataTransfer; if none arrives, the status
            // call and the wait are repeated once, and the steps below run whatever the retry
            // returns.
            bool responded = await SignalTaskCmd.WaitForEventAsync<BTCommand>(
                handler => DataTransfer.Instance.AckReceivedEvent += handler,
                handler => DataTransfer.Instance.AckReceivedEvent -= handler,
                e => (e == BTCommand.Ack),
                SignalTaskCmd.GetTimeoutSecondsToken(2));
            if (!responded)
            {
                SetPinDialogVM.PinDialogVM.Instance_PinStatusEvent(this, PinStatus.UserInput);

                responded = await SignalTaskCmd.WaitForEventAsync<BTCommand>(
                    handler => DataTransfer.Instance.AckReceivedEvent += handler,
                    handler => DataTransfer.Instance.AckReceivedEvent -= handler,
                    e => (e == BTCommand.Ack),
                    SignalTaskCmd.GetTimeoutSecondsToken(2));
            }

            // The location fields are copied into the connection data, which already carries any
            // SetPeriod packed during validation, and the whole set is sent to the device.
            ConnectionData.Area = InitArea;
            ConnectionData.Plant = InitPlant;
            ConnectionData.Point = InitPoint;
            
            await CommunicationManager.Instance.ComAdapter.SetData(ConnectionData);

            // Gives the device up to two seconds to acknowledge the data; the flow continues
            // either way.
            responded = await SignalTaskCmd.WaitForEventAsync<BTCommand>(
                handler => DataTransfer.Instance.AckReceivedEvent += handler,
                handler => DataTransfer.Instance.AckReceivedEvent -= handler,
                e => (e == BTCommand.Ack),
                SignalTaskCmd.GetTimeoutSecondsToken(2));
            // A lubricator with no customer area is assigned the user's area and saved, and the
            // command then waits up to one second for LubricatorChanged, passing null as the
            // filter.
            if(Lubricator.CustomerAreaId==null)
            {
                Lubricator.CustomerAreaId = UserDataAccess.GetUser.UserModel.AreaId;
                LubricatorAccess.Shared.InsertOrReplace(Lubricator);
                await SignalTaskData.WaitForEventAsync<LubricatorChangedEventArgs>(handler =>
                    LubricatorAccess.Shared.LubricatorChanged += handler,
                    handler => LubricatorAccess.Shared.LubricatorChanged -= handler,
                    null,
                    SignalTaskData.GetTimeoutSecondsToken(1));
            }
            // Requests the connection data back from the device and waits up to three seconds for
            // an Ack; only if it arrives does the command wait up to three more seconds for
            // LubricatorChanged.
            CommunicationManager.Instance.ComAdapter.GetConnectionData();
            responded = await SignalTaskCmd.WaitForEventAsync<BTCommand>(
                handler => DataTransfer.Instance.AckReceivedEvent += handler,
                handler => DataTransfer.Instance.AckReceivedEvent -= handler,
                e => (e == BTCommand.Ack),
                SignalTaskCmd.GetTimeoutSecondsToken(3));

            if (responded)
            {
                await SignalTaskData.WaitForEventAsync<LubricatorChangedEventArgs>(handler =>
                        LubricatorAccess.Shared.LubricatorChanged += handler,
                    handler => LubricatorAccess.Shared.LubricatorChanged -= handler,
                    null,
                    SignalTaskData.GetTimeoutSecondsToken(3));
            }
            // Ends the busy state, removes the disconnect handler and closes the dialog the same
            // way the disconnect path does; IsOkEnabled stays false until a field changes again.
            IsBusy = false;
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -=
                new System.EventHandler<LubricatorConnectionState>(this.ComAdapter_LubricatorConnectionChanged);
            DialogHandler.CloseDialog(view, navigation);
        });
        #endregion Befehlsbindung
    }
}
