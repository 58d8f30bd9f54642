/*
 * Backs the detail page of one lubricator with one shared view model. UpdateLubricatorDetailPage
 * loads a list item, copies its connection data, fills that copy from the latest broadcast and
 * subscribes to adapter events. OnAppearing and app resume start a Bluetooth connection through
 * ConnectToLubricatorAsync, and OnDisappearing and sleep disconnect. Connection-state, data and
 * RSSI events from the communication adapter then replace or patch ConnectionData and refresh the
 * on/off, purge and state icons. Edit commands open editor dialogs whose bound fields are written
 * into TempConnectionData and sent to the device by SaveConnectionDataAsync, with PinOk choosing
 * whether the refresh waits for a PIN status reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.Dialogs;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System.Threading.Tasks;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// The private constructor and Instance give every detail page the same object, so all fields
    /// below carry over from one lubricator to the next until UpdateLubricatorDetailPage overwrites
    /// them.
    /// </summary>
    public class LubricatorDetailPageVM : VMBase
    {
        //setup singleton pattern
        private static readonly object singletonLock = new object();
        private static LubricatorDetailPageVM _instance = null;
        public static LubricatorDetailPageVM Instance
        {
            get
            {
                // The lock makes the null check and the creation one step, so threads reading
                // Instance at the same time still get a single object.
                lock (singletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new LubricatorDetailPageVM();
                    }
                    return _instance;
                }
            }
        }



        /// <summary>
        /// Picker index into BaseUnit for the set-period editor: when saving, 0 means weeks and any
        /// other value means months. The save command resets it to -1 afterwards.
        /// </summary>
        public int SelectedBaseUnit { get; set; } = -1;
        /// <summary>
        /// Last value from the Bluetooth adapter's NewRssiReceived. It is kept here so it can be
        /// written again into each new ConnectionData object that arrives with a data packet.
        /// </summary>
        sbyte rssi;
        /// <summary>
        /// Kept so the save command can close the same editor instance that ExecuteEditDialogAction
        /// opened.
        /// </summary>
        Dialogs.Editor lubEditor;
        /// <summary>
        /// Kept so the location save command and a disconnect can close the same plant/area/point
        /// editor that EditPlantAreaPointCommand opened.
        /// </summary>
        Dialogs.PAPEditor PAPEditor;

        /// <summary>
        /// Shared helper for awaiting one event with a timeout. It is used for the connect,
        /// first-data, acknowledgement and database-change waits.
        /// </summary>
        MultiSignalTask DetailSignalTask;
        /// <summary>
        /// False after each connect attempt starts and true after the device accepted a change or
        /// after the initial configuration dialog was opened. SaveConnectionDataAsync reads it to
        /// decide between waiting for a PIN status and requesting data at once.
        /// </summary>
        bool PinOk;
        /// <summary>
        /// Last purge state seen by CheckPurgeProgress, so that fresh data is requested only when
        /// the state changes.
        /// </summary>
        LubricatorConnectionData.ePurgeState oldPurgeState;
        /// <summary>
        /// Target of every edit before it is saved. The ConnectionData setter points it at the same
        /// object, so edits written here also change the data the page shows.
        /// </summary>
        LubricatorConnectionData TempConnectionData;

        private LubricatorDetailPageVM()
        {
            // IsAlreadyConnecting starts false so the first ConnectToLubricatorAsync call is
            // allowed to proceed.
            DetailSignalTask = new MultiSignalTask();
            IsAlreadyConnecting = false;
        }

        /// <summary>
        /// Handles DataTransfer.CommunicationError while the page is shown. It disconnects first
        /// and only then tells the user.
        /// </summary>
        private async void DataTransferReceive_CommunicationError(object sender, Exception e)
        {
            //extended alert window with information
            await DisconnectFromLubricatorAsync();
            // The alert is marshalled to the main thread, so it is shown from UI code no matter
            // which thread raised the error.
            Device.BeginInvokeOnMainThread(async () =>
                await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["CommunicationErrorDialogTitle"],
                                                     ResourceLoader.Instance["CommunicationErrorDialogMessage"],
                                                     ResourceLoader.Instance["Ok"]));



        }
        /// <summary>
        /// Raised by ConnectToLubricatorAsync when no Connected state arrives within the wait.
        /// HandleConnectionFailed is attached only between OnAppearing and OnDisappearing, so a
        /// failure outside that time shows no retry prompt.
        /// </summary>
        event EventHandler ConnectionFailed;

        public Lubricator Lubricator { get; private set; }
        public LubricatorListItemVM LubricatorVM { get; set; }
        public SetPinDialogVM SetPinDialogVM { get; set; }

        /// <summary>
        /// Reads straight from the current Lubricator, so it needs UpdateLubricatorDetailPage to
        /// have run first.
        /// </summary>
        public LubricatorBroadcastData LatestData { get => Lubricator.BroadcastData; }

        public Command HistoryTappedCommand { get; private set; }
        public Command PurgeTappedCommand { get; private set; }

        bool canExecute = true;
        /// <summary>
        /// Keeps ConnectToLubricatorAsync from starting a second attempt while one is running.
        /// Appearing, resume, editors, sends and saves all call it.
        /// </summary>
        private bool IsAlreadyConnecting { get; set; }
        /// <summary>
        /// Gates HistoryTappedCommand. It is cleared while the history page is pushed, so a second
        /// tap does not push the page again.
        /// </summary>
        public bool CanExecute

        {
            get
            {
                return canExecute;
            }
            set
            {
                canExecute = value;
                OnPropertyChanged("CanExecute");
            }
        }

        bool canExecutePurge = true;
        /// <summary>
        /// Raises the change only when the value actually changes, unlike CanExecute, which raises
        /// on every set.
        /// </summary>
        public bool CanExecutePurge
        {
            get
            {
                return canExecutePurge;
            }
            set
            {
                if (canExecutePurge != value)
                {
                    canExecutePurge = value;
                    OnPropertyChanged("CanExecutePurge");
                }

            }
        }

        LubricatorConnectionData connectionData;
        public LubricatorConnectionData ConnectionData
        {
            get
            {
                return connectionData;
            }

            // Replacing the object also points TempConnectionData at it and refreshes every value
            // derived from it, including the on/off button and the state icon. Assigning the same
            // reference again does nothing.
            set
            {
                if (connectionData != value)
                {
                    connectionData = value;
                    TempConnectionData = connectionData;
                    OnPropertyChanged(nameof(ConnectionData));
                    OnPropertyChanged(nameof(LastExchange));
                    OnPropertyChanged(nameof(NextExchange));
                    OnPropertyChanged(nameof(RuntimeText));
                    RefreshOnOffBtnImage();
                    RefreshDeviceState();
                }
            }
        }

        public string ImageSource
        {
            get
            {
                return ImageHandler.GetImageSource(Lubricator);
            }
        }

        public double ImageHeightRequest
        {
            get
            {
                var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
                var height = mainDisplayInfo.Height;
                var density = mainDisplayInfo.Density;
                // Converts the screen height from pixels to device-independent units and takes a
                // third of it. For example, 2400 px at density 3 gives 800 units and a request of
                // 267 after rounding.
                return Math.Round(height / density / 3);
            }
        }

        /// <summary>
        /// True when ImageHandler returned its placeholder for this lubricator, compared by string
        /// equality.
        /// </summary>
        public bool IsPlaceholderImage
        {
            get
            {
                return string.Equals(ImageHandler.LubricatorPlaceholderImage, ImageSource);
            }
        }

        /// <summary>
        /// Builds a resource key from ListItemVM_RunTime followed by the lower-cased RuntimeBase
        /// name. A base named WEEKS would give the key ListItemVM_RunTimeweeks.
        /// </summary>
        public string RuntimeText { get { return ResourceLoader.Instance[string.Format("ListItemVM_RunTime{0}", connectionData.RuntimeBase.ToString().ToLower())]; } }

        public LubricatorType? DeviceType { get; set; }
        public string DeviceStatus { get; set; }
        public int Rssi { get; set; }

        /// <summary>
        /// Read from the current user on every get, so it follows the signed-in user and not the
        /// lubricator.
        /// </summary>
        public string Customer
        {
            get
            {
                return UserDataAccess.GetUser.UserModel.CustomerCaption;
            }
        }

        string plant;
        public string Plant
        {
            get
            {
                return plant;
            }
            set
            {
                plant = value;
                OnPropertyChanged(nameof(Plant));
            }
        }

        public string LastExchange
        {
            get
            {
                // Shows only the date part, in the current culture's short pattern, or a dash when
                // no exchange has been recorded.
                return ConnectionData.LastExchange.HasValue ? ConnectionData.LastExchange.Value.Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture) : "-";
            }
        }

        public string NextExchange
        {
            get
            {
                // The dash is chosen by LastExchange having no value, so both fields show a dash
                // together even though only NextExchange is formatted here.
                return ConnectionData.LastExchange.HasValue ? ConnectionData.NextExchange.Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture) : "-";
            }
        }

        /// <summary>
        /// Computed on every read. RefreshDeviceState raises its change whenever the state may have
        /// moved.
        /// </summary>
        public string DeviceStateIcon { get => CheckLubricatorCurrentStatus(); }

        public string DeviceStateText
        {
            get
            {
                var state = ConnectionData.DeviceState;
                // Ok and OFF have their own icons, so only other states get a text, looked up by
                // enum name under LubricatorDeviceState_.
                if (!string.IsNullOrWhiteSpace(state.ToString()) && state != LubricatorStatus.OFF && state != LubricatorStatus.Ok)
                {
                    return ResourceLoader.Instance[$"LubricatorDeviceState_{state}"];

                }
                else return string.Empty;
            }
        }

        /// <summary>
        /// Copied from the list item when the page is loaded. While it is false,
        /// ConnectToLubricatorAsync does nothing, so the page never tries to connect.
        /// </summary>
        public bool HasReceived { get; private set; }
        /// <summary>
        /// Mirrors the flag from the adapter's ConnectionTimeout event through
        /// Instance_ConnectionTimeout.
        /// </summary>
        public bool Timeout { get; private set; }

        bool isConnecting;
        /// <summary>
        /// Only ComAdapter_LubricatorConnectionChanged sets this, from the adapter's Connecting
        /// state.
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                return isConnecting;
            }

            private set
            {
                isConnecting = value;
                OnPropertyChanged(nameof(IsConnecting));
            }
        }
        bool isConnected;
        /// <summary>
        /// Besides the binding, it is read by RefreshOnOffBtnImage and PurgeTappedAction, which act
        /// only while it is true.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return isConnected;
            }
            set
            {
                isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }
        /// <summary>
        /// Looks up the text by the name of the list item's ConnectionState under
        /// Lubricator_ConnectionState_.
        /// </summary>
        public string ConnectionStateText
        {
            get
            {
                return ResourceLoader.Instance[$"Lubricator_ConnectionState_{LubricatorVM.ConnectionState}"];
            }
        }

        string onOffImage;
        public string OnOffImage
        {
            get
            {
                return onOffImage;
            }
            set
            {
                onOffImage = value;
                OnPropertyChanged(nameof(OnOffImage));
            }
        }

        bool onOffBtnEnabled;
        public bool OnOffBtnEnabled
        {
            get
            {
                return onOffBtnEnabled;
            }
            set
            {
                onOffBtnEnabled = value;
                OnPropertyChanged(nameof(OnOffBtnEnabled));
            }
        }

        /// <summary>
        /// A new Command is built on each read. The confirmation dialog receives the device state
        /// as it stands at the moment of the tap.
        /// </summary>
        public ICommand OnOffTappedCommand
        {
            get
            {
                return new Command(() =>
                {
                    DialogHandler.PresentDialog(new ConfirmOnOffDialog(ConnectionData.DeviceState), navigation);
                });
            }
        }

        /// <summary>
        /// Starts on the idle icon. CheckPurgeProgress switches it while a purge runs.
        /// </summary>
        string purgeImage = "Purge.png";
        public string PurgeImage
        {
            get
            {
                return purgeImage;
            }
            set
            {
                purgeImage = value;
                OnPropertyChanged(nameof(PurgeImage));
            }
        }

        /// <summary>
        /// Pushes the merge page for the lubricator currently loaded, sharing this page's
        /// navigation.
        /// </summary>
        public ICommand MergeTappedCommand
        {
            get
            {
                return new Command(() => navigation.PushAsync(new MergeLubricators(navigation, Lubricator)));
            }
        }

        /// <summary>
        /// SendCommandAsync connects first if needed. It is not awaited here, so the command
        /// returns before the Identify is sent.
        /// </summary>
        public ICommand IdentifyTappedCommand
        {
            get
            {
                return new Command(() =>
                {
                    SendCommandAsync(new BTData(BTCommand.Identify, BTDataType.Pct, null));
                });
            }
        }

        /// <summary>
        /// Opens the purge dialog with the current purge state, but only while connected and when
        /// no other dialog is up. It always returns true.
        /// </summary>
        bool PurgeTappedAction()
        {
            if (IsConnected && !DialogHandler.IsPresenting())
            {
                // CanExecutePurge is cleared and set back around PresentDialog, so the purge
                // button is blocked only for the duration of that call.
                CanExecutePurge = false;
                DialogHandler.PresentDialog(new PurgeDialog(ConnectionData.PurgeState), navigation);
                CanExecutePurge = true;
            }

            return true;
        }



        /// <summary>
        /// Acts only with the Bluetooth adapter. If not connected it connects and waits up to 2
        /// seconds for any data packet. It sends only if the state then reads Connected, and in
        /// every case it waits up to 3 seconds for an Ack from DataTransfer.
        /// </summary>
        public async void SendCommandAsync(BTData data)
        {
            if (CommunicationManager.Instance.ComAdapter is BluetoothAdapter)
            {
                if (Lubricator.ConnectionState != LubricatorConnectionState.Connected)
                {
                    await ConnectToLubricatorAsync();
                    // The null filter accepts the first packet of any content. Here it serves only
                    // as a sign that the link is delivering data.
                    await DetailSignalTask.WaitForEventAsync<LubricatorConnectionData>(
                            handler => CommunicationManager.Instance.ComAdapter.NewDataReceived += handler,
                            handler => CommunicationManager.Instance.ComAdapter.NewDataReceived -= handler,
                            null, DetailSignalTask.GetTimeoutSecondsToken(2));
                }
                if (Lubricator.ConnectionState == LubricatorConnectionState.Connected)
                {
                    await DataTransfer.Instance.SendAsync(data);
                }
                // This wait runs even when nothing was sent, so a failed connect still holds the
                // call for up to 3 more seconds.
                await DetailSignalTask.WaitForEventAsync<BTCommand>(
                        handler => DataTransfer.Instance.AckReceivedEvent += handler,
                        handler => DataTransfer.Instance.AckReceivedEvent -= handler,
                        (e) => e == BTCommand.Ack, DetailSignalTask.GetTimeoutSecondsToken(3));
            }
        }

        /// <summary>
        /// CanExecute is set back only after the push has completed, which is what blocks double
        /// taps in the meantime.
        /// </summary>
        public async Task<bool> ExecuteHistoryTappedAction()
        {
            CanExecute = false;
            await navigation.PushAsync(new LubricatorHistoryPage(LubricatorVM));
            CanExecute = true;
            return true;
        }

        /// <summary>
        /// Free-text input of the editor. The save command uses it for the lubricant name.
        /// </summary>
        string editvalue;
        public string Editvalue
        {
            get
            {
                return editvalue;
            }
            set
            {
                if (editvalue != value)
                {
                    editvalue = value;
                    OnPropertyChanged("Editvalue");
                }

            }
        }

        /// <summary>
        /// Numeric input of the editor, used for temperatures, counts, volumes and the set-period
        /// count.
        /// </summary>
        string editNumericvalue;
        public string EditNumericvalue
        {
            get
            {
                return editNumericvalue;
            }
            set
            {
                if (editNumericvalue != value)
                {
                    editNumericvalue = value;
                    OnPropertyChanged("EditNumericvalue");
                }

            }
        }

        /// <summary>
        /// Raises the change only when the type actually changes.
        /// </summary>
        LubricatorType selectedLubricatorType;
        public LubricatorType SelectedLubricatorType
        {
            get
            {
                return selectedLubricatorType;
            }
            set
            {
                if (selectedLubricatorType != value)
                {
                    selectedLubricatorType = value;
                    OnPropertyChanged("SelectedLubricatorType");
                }

            }
        }

        /// <summary>
        /// Canister picker value. It is seeded from LcSize when the volume editor opens and written
        /// back to LcSize on save.
        /// </summary>
        LubricatorCanisterType selectedLubricatorCanisterType;
        public LubricatorCanisterType SelectedLubricatorCanisterType
        {
            get
            {
                return selectedLubricatorCanisterType;
            }
            set
            {
                if (selectedLubricatorCanisterType != value)
                {
                    selectedLubricatorCanisterType = value;
                    OnPropertyChanged(nameof(SelectedLubricatorCanisterType));
                }

            }
        }

        /// <summary>
        /// ExecuteEditDialogAction sets exactly one of ShowEntry, ShowLcSize, ShowNumericEntry,
        /// ShowDateTimePicker and ShowRuntimeLayout to true, so the editor shows a single input
        /// layout at a time.
        /// </summary>
        bool showEntry;
        public bool ShowEntry
        {
            get
            {
                return showEntry;
            }
            set
            {
                if (showEntry != value)
                {
                    showEntry = value;
                    OnPropertyChanged(nameof(ShowEntry));
                }

            }
        }

        bool showLcSize;
        public bool ShowLcSize
        {
            get
            {
                return showLcSize;
            }
            set
            {
                if (showLcSize != value)
                {
                    showLcSize = value;
                    OnPropertyChanged(nameof(ShowLcSize));
                }
            }
        }

        bool showNumericEntry;
        public bool ShowNumericEntry
        {
            get
            {
                return showNumericEntry;
            }
            set
            {
                if (showNumericEntry != value)
                {
                    showNumericEntry = value;
                    OnPropertyChanged(nameof(ShowNumericEntry));
                }
            }
        }

        bool showLubricationSystem;
        public bool ShowLubricationSystem
        {
            get
            {
                return showLubricationSystem;
            }
            set
            {
                if (showLubricationSystem != value)
                {
                    showLubricationSystem = value;
                    OnPropertyChanged(nameof(ShowLubricationSystem));
                }
            }
        }


        bool showDateTimePicker;
        public bool ShowDateTimePicker
        {
            get
            {
                return showDateTimePicker;
            }
            set
            {
                if (showDateTimePicker != value)
                {
                    showDateTimePicker = value;
                    OnPropertyChanged(nameof(ShowDateTimePicker));
                }
            }
        }

        /// <summary>
        /// Unlike the other Show flags, it raises the change even when the value is unchanged.
        /// </summary>
        bool showRuntimeLayout;
        public bool ShowRuntimeLayout
        {
            get
            {
                return showRuntimeLayout;
            }
            set
            {
                showRuntimeLayout = value;
                OnPropertyChanged(nameof(ShowRuntimeLayout));
            }
        }

        string selectedPlant;
        public string SelectedPlant
        {
            get
            {
                return selectedPlant;
            }

            set
            {
                selectedPlant = value;
                // Each of the three location setters checks all three values, so OK is enabled
                // only when plant, area and point are all non-blank. Setting them one after
                // another, as EditPlantAreaPointCommand does, leaves the button right after the
                // last one.
                if (string.IsNullOrWhiteSpace(SelectedPlant) || string.IsNullOrWhiteSpace(SelectedArea) || string.IsNullOrWhiteSpace(SelectedPoint))
                {
                    IsOkButtonEnabled = false;
                }
                else { IsOkButtonEnabled = true; }

                OnPropertyChanged(nameof(SelectedPlant));
            }
        }

        string selectedArea;
        public string SelectedArea
        {
            get
            {
                return selectedArea;
            }

            set
            {
                selectedArea = value;
                if (string.IsNullOrWhiteSpace(SelectedPlant) || string.IsNullOrWhiteSpace(SelectedArea) || string.IsNullOrWhiteSpace(SelectedPoint))
                {
                    IsOkButtonEnabled = false;
                }

                else { IsOkButtonEnabled = true; }
                OnPropertyChanged(nameof(SelectedArea));
            }
        }

        string selectedPoint;
        public string SelectedPoint
        {
            get
            {
                return selectedPoint;
            }

            set
            {
                selectedPoint = value;
                if (string.IsNullOrWhiteSpace(SelectedPlant) || string.IsNullOrWhiteSpace(SelectedArea) || string.IsNullOrWhiteSpace(SelectedPoint))
                {
                    IsOkButtonEnabled = false;
                }
                else { IsOkButtonEnabled = true; }

                OnPropertyChanged(nameof(SelectedPoint));
            }
        }

        bool isOkButtonEnabled;
        public bool IsOkButtonEnabled
        {
            get
            {
                return isOkButtonEnabled;
            }

            set
            {
                isOkButtonEnabled = value;
                OnPropertyChanged(nameof(IsOkButtonEnabled));
            }
        }

        /// <summary>
        /// Value shown as current in the editor. When an entry is left blank, the save command
        /// falls back to it.
        /// </summary>
        string oldValue;
        public string OldValue
        {
            get
            {
                return oldValue;
            }

            set
            {
                oldValue = value;
                OnPropertyChanged(nameof(OldValue));
            }
        }

        /// <summary>
        /// Date picker value. It is seeded from the stored exchange date, or from the current UTC
        /// time when there is none.
        /// </summary>
        DateTime newDateValue;
        public DateTime NewDateValue
        {
            get
            {
                return newDateValue;
            }

            set
            {
                newDateValue = value;
                OnPropertyChanged(nameof(NewDateValue));
            }
        }

        string editDialogTitle;
        public string EditDialogTitle
        {
            get
            {
                return editDialogTitle;
            }

            set
            {
                editDialogTitle = value;
                OnPropertyChanged(nameof(EditDialogTitle));
            }
        }

        /// <summary>
        /// Localized caption of the field being edited. ExecuteEditDialogAction and the save
        /// command both compare it with resource strings to pick the field, so the captions passed
        /// in must match those strings.
        /// </summary>
        public string SelectedValue { get; set; }

        /// <summary>
        /// Holds the RunTimeBaseUnit value as a byte. The save command derives it from
        /// SelectedBaseUnit just before packing SetPeriod.
        /// </summary>
        public byte SelectedRuntimeBaseUnit { get; set; }

        public List<RunTimeBaseUnit> BaseUnitULTRADevice
        {
            get { return new List<RunTimeBaseUnit>() { RunTimeBaseUnit.WEEKS, RunTimeBaseUnit.MONTHS }; }
        }
        /// <summary>
        /// The order matches SelectedBaseUnit: index 0 is weeks and index 1 is months.
        /// </summary>
        public List<string> BaseUnit
        {
            get
            {
                return new List<string>() { ResourceLoader.Instance["RunTimeBaseUnit_WEEKS"], ResourceLoader.Instance["RunTimeBaseUnit_MONTHS"] };
            }
        }

        INavigation navigation;
        /// <summary>
        /// Must run before the page appears. OnAppearing and most members read the Lubricator,
        /// LubricatorVM, connection data and navigation set here.
        /// </summary>
        public void UpdateLubricatorDetailPage(LubricatorListItemVM lubricator, INavigation navigation)
        {
            this.navigation = navigation;
            LubricatorVM = lubricator;
            Lubricator = lubricator.Lubricator;
            HasReceived = lubricator.IsReceiving;
            if (Lubricator.ConnectionData != null)
            {
                // The clone is what gets cleared and shown. The cleared fields stay at zero or
                // empty until ComAdapter_NewDataReceived replaces the object with device data.
                ConnectionData = LubricatorConnectionData.Clone(Lubricator.ConnectionData);
                ClearConnectionData(connectionData);
            }
            else
            {
                ConnectionData = new LubricatorConnectionData();
            }

            // Both start false. Only the adapter's connection-change events set them later.
            IsConnecting = false;
            IsConnected = false;


            // Fields that the broadcast also carries are filled from LatestData, so the page shows
            // state, level, canister size and period before any connection exists.
            connectionData.LubricationSystem = LatestData.Drive;
            connectionData.DeviceState = LatestData.Status;
            connectionData.ReceptionValue = LatestData.Rssi;
            connectionData.TxPower = (sbyte)LatestData.TxPowerLevel;
            connectionData.ReceptionValueLubricator = rssi;
            connectionData.RemainingVolume = LatestData.LcLevel;
            connectionData.LcSize = LatestData.CanisterSize;
            // Derives the packed set period from the broadcast's run-time base and value through
            // the GetSetPeriod extension.
            connectionData.SetPeriod = Lubricator.BroadcastData.RunTimeBase.GetSetPeriod(Lubricator.BroadcastData.RunTimeValue);

            // Uses the shared PIN dialog view model and hands it this page's navigation.
            SetPinDialogVM = SetPinDialogVM.PinDialogVM;
            SetPinDialogVM.SetNavigationData(this.navigation);

            // Both commands are rebuilt on each load, so their predicates read this instance's
            // current flags.
            HistoryTappedCommand = new Command(async () => await ExecuteHistoryTappedAction(), () => { return canExecute; });
            PurgeTappedCommand = new Command(() => PurgeTappedAction(), () => { return CanExecutePurge; });

            // Each handler is removed before it is added again, so repeated loads of this shared
            // instance leave one subscription instead of stacking them.
            CommunicationManager.Instance.ComAdapter.ConnectionTimeout -= Instance_ConnectionTimeout;
            CommunicationManager.Instance.ComAdapter.ConnectionTimeout += Instance_ConnectionTimeout;

            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged -= ComAdapter_LubricatorConnectionChanged;
            CommunicationManager.Instance.ComAdapter.LubricatorConnectionChanged += ComAdapter_LubricatorConnectionChanged;

            // RSSI updates exist only on the Bluetooth adapter, so other adapters skip this
            // subscription.
            if (CommunicationManager.Instance.ComAdapter is BluetoothAdapter)
            {
                var btAdapter = CommunicationManager.Instance.ComAdapter as BluetoothAdapter;
                btAdapter.NewRssiReceived -= Adapter_NewRssiReceived;
                btAdapter.NewRssiReceived += Adapter_NewRssiReceived;
            }
        }

        /// <summary>
        /// Blanks the fields that the broadcast does not supply. The page then shows no values
        /// carried over from earlier stored data until the device sends its own.
        /// </summary>
        private void ClearConnectionData(LubricatorConnectionData data)
        {
            data.ActualTemperature = 0;
            data.BatteryLevel = 0;
            data.DispenserValue = 0;
            data.LastExchange = null;
            data.Lubricant = null;
            data.MaxTemperature = 0;
            data.MinTemperature = 0;
            data.NumberPurges = 0;
            data.OverallDispenserValue = 0;
            data.SwVersion = null;
        }

        private void Adapter_NewRssiReceived(object sender, sbyte e)
        {
            rssi = e;
            connectionData.ReceptionValueLubricator = rssi;
            // Raised for ConnectionData, so bindings through ConnectionData.ReceptionValueLubricator
            // read the new value.
            OnPropertyChanged(nameof(ConnectionData));
        }

        /// <summary>
        /// Replaces ConnectionData with the object that came with the packet, then writes the
        /// broadcast RSSI, the TX power and the last adapter RSSI into it, because those values are
        /// tracked outside the packet.
        /// </summary>
        private void ComAdapter_NewDataReceived(object sender, LubricatorConnectionData e)
        {
            ConnectionData = e;
            connectionData.ReceptionValue = LatestData.Rssi;
            connectionData.TxPower = (sbyte)LatestData.TxPowerLevel;
            connectionData.ReceptionValueLubricator = rssi;

            // Checked on every packet, so the purge icon follows the device while a purge is
            // running.
            CheckPurgeProgress(e.PurgeState);

            RefreshOnOffBtnImage();
            RefreshDeviceState();

            OnPropertyChanged(nameof(ConnectionData));
            // nameof yields only the member name, so these raise NegativeDeviceStateList,
            // LastExchange and NextExchange on this view model, not on paths under ConnectionData.
            OnPropertyChanged(nameof(ConnectionData.NegativeDeviceStateList));
            OnPropertyChanged(nameof(ConnectionData.LastExchange));
            OnPropertyChanged(nameof(ConnectionData.NextExchange));
            OnPropertyChanged(nameof(RuntimeText));
            // An unconfigured lubricator gets the initial configuration dialog as soon as no other
            // dialog is up. PinOk is then set, so the next save requests data directly.
            if (connectionData.LubricationSystem == LubricatorType.UNCONF && !DialogHandler.IsPresenting())
            {
                DialogHandler.PresentDialog(new InitLubConfigDialog(ConnectionData), navigation);
                PinOk = true;
            }
        }

        public ICommand EditPlantAreaPointCommand
        {
            get
            {
                // Seeds the three location pickers from the current data, which also sets
                // IsOkButtonEnabled, and only then opens a dialog.
                return new Command((object c) =>
                {
                    if (!DialogHandler.IsPresenting())
                    {
                        SelectedPlant = connectionData.Plant;
                        SelectedArea = connectionData.Area;
                        SelectedPoint = connectionData.Point;
                        // An unconfigured lubricator gets the initial configuration dialog instead
                        // of the location editor, and only if it has a MAC address. Without one,
                        // nothing opens.
                        if (ConnectionData.LubricationSystem == LubricatorType.UNCONF)
                        {
                            if (!string.IsNullOrEmpty(ConnectionData.MacAddress))
                            {
                                DialogHandler.PresentDialog(new InitLubConfigDialog(ConnectionData), navigation);
                                PinOk = true;
                            }
                        }
                        else
                        {
                            // A new editor is created each time, and the field keeps it so the
                            // save command and a disconnect can close it.
                            PAPEditor = new PAPEditor();
                            DialogHandler.PresentDialog(PAPEditor, navigation);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Passes the tapped field's caption as the command parameter to ExecuteEditDialogAction.
        /// </summary>
        public ICommand EditDialogActionCommand
        {
            get
            {
                return new Command(ExecuteEditDialogAction);
            }
        }

        /// <summary>
        /// Save path of the field editor. It normalizes the inputs, writes the chosen field into
        /// TempConnectionData, closes the editor and saves. A validation failure shows a message
        /// and returns before the close, so the editor stays open with its input.
        /// </summary>
        public ICommand SaveDialogActionCommand
        {
            get
            {
                return new Command(
                async () =>
               {
                   bool isNewValueValid = false;
                   var allTrimmedValue = string.Empty;
                   var trimmedValue = string.Empty;
                   // OldValue is trimmed, or set to an empty string when blank, because the number
                   // fields below fall back to it.
                   if (!string.IsNullOrWhiteSpace(OldValue))
                   {
                       OldValue = OldValue.Trim();
                   }
                   else OldValue = "";

                   if (!string.IsNullOrWhiteSpace(Editvalue))
                   {
                       allTrimmedValue = Editvalue.Trim();
                   }
                   if (!string.IsNullOrWhiteSpace(EditNumericvalue))
                   {
                       trimmedValue = EditNumericvalue.Trim();
                   }

                   // Compares against the same captions that ExecuteEditDialogAction used to
                   // choose the layout. A caption that matches none of them writes nothing but
                   // still closes and saves.
                   if (SelectedValue == ResourceLoader.Instance["Lubricator_Volume"])
                   {
                       TempConnectionData.LcSize = SelectedLubricatorCanisterType;
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_Lubricant"])
                   {
                       // An empty free-text entry keeps the old lubricant name.
                       TempConnectionData.Lubricant = string.IsNullOrWhiteSpace(allTrimmedValue) ? OldValue : allTrimmedValue;
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_SetPeriod"])
                   {
                       // A blank count leaves SetPeriod unchanged. Only a filled entry is checked
                       // against the limits.
                       if (!string.IsNullOrWhiteSpace(trimmedValue))
                       {
                           var value = int.Parse(trimmedValue);
                           // Maps the picker index to a unit: 0 gives weeks and any other index
                           // gives months.
                           SelectedRuntimeBaseUnit = (SelectedBaseUnit == 0) ? (byte)RunTimeBaseUnit.WEEKS : (byte)RunTimeBaseUnit.MONTHS;

                           switch (SelectedRuntimeBaseUnit)
                           {
                               case (int)RunTimeBaseUnit.WEEKS:
                                   isNewValueValid = (value > 0) && (value <= 26); // 0 is not allowed and maximum 26 weeks allowed
                                   break;

                               case (int)RunTimeBaseUnit.MONTHS:
                                   isNewValueValid = (value > 0) && (value <= 12); // 0 is not allowed and maximum 12 months allowed
                                   break;

                               default:
                                   break;
                           }
                           if (isNewValueValid)
                           {
                               // Packs the unit shifted left by 6 with the count in the low six
                               // bits, which hold up to 63 and so fit the 26-week and 12-month
                               // limits. For example, 12 months stores (MONTHS << 6) | 12.
                               TempConnectionData.SetPeriod = (byte)(SelectedRuntimeBaseUnit << 6);
                               TempConnectionData.SetPeriod |= (byte)int.Parse(EditNumericvalue);
                           }
                           else
                           {
                               await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"],
                                                                    ResourceLoader.Instance["SetPeriodEditor_ValidationError"],
                                                                    ResourceLoader.Instance["Ok"]);
                               return;
                           }
                       }
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_LastExchange"])
                   {
                       // Saves whatever the date picker holds, even if it still shows the seeded
                       // date.
                       TempConnectionData.LastExchange = NewDateValue;
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_NextExchange"])
                   {
                       // Same as the last exchange: the picker value is stored as is.
                       TempConnectionData.NextExchange = NewDateValue;
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_MinTemperature"])
                   {
                       // Temperatures are limited to -128..127; larger or non-numeric input shows
                       // the out-of-range message and keeps the editor open, and an empty entry
                       // falls back to the previous value in OldValue.
                       if (!sbyte.TryParse(string.IsNullOrWhiteSpace(trimmedValue) ? OldValue : trimmedValue, out sbyte minTemperature))
                       {
                           await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"],
                                                                ResourceLoader.Instance["LubricatorDeviceState_Info4"],
                                                                ResourceLoader.Instance["Ok"]);
                           return;
                       }
                       TempConnectionData.MinTemperature = minTemperature;
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_MaxTemperature"])
                   {
                       // Follows the same parse, range and fallback rule as the minimum
                       // temperature above.
                       if (!sbyte.TryParse(string.IsNullOrWhiteSpace(trimmedValue) ? OldValue : trimmedValue, out sbyte maxTemperature))
                       {
                           await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"],
                                                                ResourceLoader.Instance["LubricatorDeviceState_Info4"],
                                                                ResourceLoader.Instance["Ok"]);
                           return;
                       }
                       TempConnectionData.MaxTemperature = maxTemperature;
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_NumberPurge"])
                   {
                       // These counters fall back to OldValue when the entry is blank, like the
                       // temperatures, but without a range check.
                       TempConnectionData.NumberPurges = string.IsNullOrWhiteSpace(trimmedValue) ? Convert.ToInt32(OldValue) : Convert.ToInt32(trimmedValue);
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_DispenseValue"])
                   {
                       TempConnectionData.DispenserValue = string.IsNullOrWhiteSpace(trimmedValue) ? Convert.ToInt32(OldValue) : Convert.ToInt32(trimmedValue);
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_OverallDispense"])
                   {
                       TempConnectionData.OverallDispenserValue = string.IsNullOrWhiteSpace(trimmedValue) ? Convert.ToInt32(OldValue) : Convert.ToInt32(trimmedValue);
                   }
                   else if (SelectedValue == ResourceLoader.Instance["Lubricator_RemainingVol"])
                   {
                       TempConnectionData.RemainingVolume = string.IsNullOrWhiteSpace(trimmedValue) ? Convert.ToInt32(OldValue) : Convert.ToInt32(trimmedValue);
                   }
                   // The editor is closed before the awaited save, so it does not stay open during
                   // the connect and write.
                   DialogHandler.CloseDialog(lubEditor, navigation);
                   await SaveConnectionDataAsync(TempConnectionData);
                   // Clears the inputs and the selection, so the next editor starts empty with no
                   // unit chosen.
                   EditNumericvalue = string.Empty;
                   Editvalue = string.Empty;
                   SelectedValue = string.Empty;
                   SelectedBaseUnit = -1;
               });
            }
        }

        /// <summary>
        /// Saves a plant/area/point combination unless it is already used within the user's area.
        /// The editor closes in both the connected and the disconnected case, but only a connected
        /// lubricator actually gets the new location.
        /// </summary>
        public ICommand EditPlantAreaPointActionCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // A duplicate location keeps the editor open after the message, so the user
                    // can change the values.
                    if (LubricatorAccess.Shared.IsLocationAlreadyInUse(UserDataAccess.GetUser.UserModel.AreaId, SelectedPlant, SelectedArea, SelectedPoint))
                    {
                        await MessageBox.ShowMessageBoxAsync(ResourceLoader.Instance["Info"],
                            ResourceLoader.Instance["Editor_AlreadyExistingValues"], ResourceLoader.Instance["Ok"]);
                    }
                    else
                    {
                        if (Lubricator.ConnectionState == LubricatorConnectionState.Connected)
                        {

                            TempConnectionData.Plant = SelectedPlant;
                            TempConnectionData.Area = SelectedArea;
                            TempConnectionData.Point = SelectedPoint;

                            await SaveConnectionDataAsync(TempConnectionData);

                            // A lubricator without a customer area is given the user's area and
                            // stored. The command then waits up to 1 second for the database's
                            // LubricatorChanged event before closing the editor.
                            if (LubricatorAccess.Shared.Get(TempConnectionData.MacAddress).CustomerAreaId == null)
                            {
                                Lubricator = LubricatorAccess.Shared.Get(TempConnectionData.MacAddress);
                                Lubricator.CustomerAreaId = UserDataAccess.GetUser.UserModel.AreaId;
                                LubricatorAccess.Shared.InsertOrReplace(Lubricator);
                                await DetailSignalTask.WaitForEventAsync<LubricatorChangedEventArgs>(
                                    handler => LubricatorAccess.Shared.LubricatorChanged += handler,
                                    handler => LubricatorAccess.Shared.LubricatorChanged -= handler,
                                    null,
                                    DetailSignalTask.GetTimeoutSecondsToken(1));
                            }
                        }
                        DialogHandler.CloseDialog(PAPEditor, navigation);
                    }
                });
            }
        }

        private void ComAdapter_LubricatorConnectionChanged(object sender, LubricatorConnectionState e)
        {
            // The model's state is updated first because ConnectToLubricatorAsync and
            // SendCommandAsync check it.
            Lubricator.ConnectionState = e;
            if (e == LubricatorConnectionState.Connected)
            {
                OnPropertyChanged(nameof(ConnectionData));
                OnPropertyChanged(nameof(ConnectionData.LastExchange));
                OnPropertyChanged(nameof(ConnectionData.NextExchange));
                OnPropertyChanged(nameof(RuntimeText));

                // Once connected, scanning stops and data packets are handled. The handler is
                // removed before it is added, so reconnects do not double it.
                CommunicationManager.Instance.ComAdapter.StopScanForLubricators();

                CommunicationManager.Instance.ComAdapter.NewDataReceived -= ComAdapter_NewDataReceived;
                CommunicationManager.Instance.ComAdapter.NewDataReceived += ComAdapter_NewDataReceived;
            }
            else if (e == LubricatorConnectionState.NotConnected)
            {
                // On a disconnect the location editor is closed, data packets are ignored and
                // scanning starts again.
                DialogHandler.CloseDialog(PAPEditor, navigation);
                CommunicationManager.Instance.ComAdapter.NewDataReceived -= ComAdapter_NewDataReceived;
                CommunicationManager.Instance.ComAdapter.StartScanForLubricators();
            }

            // Both flags are derived from the same state, so at most one of them is true.
            IsConnecting = (e == LubricatorConnectionState.Connecting);
            IsConnected = (e == LubricatorConnectionState.Connected);
            // Raised by name for bindings. This view model itself defines no ConnectionState
            // member.
            OnPropertyChanged("ConnectionState");
            OnPropertyChanged(nameof(ConnectionStateText));
            RefreshOnOffBtnImage();
            RefreshDeviceState();
        }

        /// <summary>
        /// The disconnect is skipped while a dialog is presented, so the link stays up during
        /// dialogs. The app-state and communication-error handlers are removed in every case.
        /// </summary>
        internal void OnDisappearing()
        {
            if (!DialogHandler.IsPresenting())
            {
                ConnectionFailed -= HandleConnectionFailed;

                // Runs on the thread pool without being awaited, so OnDisappearing returns before
                // the disconnect completes.
                Task.Run(async () =>
                {
                    await DisconnectFromLubricatorAsync();
                });
            }

            (Application.Current as App).AppStateChanged -= OnAppStateChanged;
            DataTransfer.Instance.CommunicationError -= DataTransferReceive_CommunicationError;
        }

        /// <summary>
        /// AppStateChanged and CommunicationError are added without a prior remove, so each
        /// OnAppearing must be matched by an OnDisappearing to avoid duplicate handlers.
        /// </summary>
        internal void OnAppearing()
        {
            (Application.Current as App).AppStateChanged += OnAppStateChanged;
            DataTransfer.Instance.CommunicationError += DataTransferReceive_CommunicationError;

            // Removing the handler before adding it keeps one subscription across repeated
            // appearances.
            ConnectionFailed -= HandleConnectionFailed;
            ConnectionFailed += HandleConnectionFailed;
            // The connect runs in the background, so the page appears at once and the connection
            // state updates it later.
            Task.Run(async () =>
            {
                await ConnectToLubricatorAsync();
            });
        }

        /// <summary>
        /// Shows the retry prompt, which marshals itself to the main thread.
        /// </summary>
        private void HandleConnectionFailed(object sender, EventArgs e)
        {
            ShowConnectionFailDialog();

        }

        /// <summary>
        /// Resume reconnects and Sleep disconnects, both in the background. Other app states are
        /// ignored.
        /// </summary>
        private void OnAppStateChanged(object sender, AppState e)
        {
            switch (e)
            {
                case AppState.Resume:
                    Task.Run(async () =>
                    {
                        await ConnectToLubricatorAsync();
                    });
                    break;
                case AppState.Sleep:
                    Task.Run(async () =>
                    {
                        await DisconnectFromLubricatorAsync();
                    });
                    break;
                default:
                    break;
            }
        }

        private async Task ConnectToLubricatorAsync()
        {
            // Does nothing when the list item never received a broadcast, when already connected
            // or when another attempt is running.
            if (HasReceived && Lubricator.ConnectionState != LubricatorConnectionState.Connected && !IsAlreadyConnecting)
            {
                try
                {
                    // Reset on each attempt, so a save after a new connection waits for a PIN
                    // status first.
                    PinOk = false;
                    IsAlreadyConnecting = true;

                    // Waits up to 15 seconds for a Connected state; a timeout or any other state
                    // counts as failure and raises ConnectionFailed, which offers a retry. The wait
                    // starts before the connect, which may report Connected before it returns.
                    var connectionResult = DetailSignalTask.WaitForEventAsync<LubricatorConnectionState>(
                        handler => CommunicationManager.Instance.ConnectionChanged += handler,
                        handler => CommunicationManager.Instance.ConnectionChanged -= handler,
                        (e) => e == LubricatorConnectionState.Connected,
                        DetailSignalTask.GetTimeoutSecondsToken(15)
                    );
                    // Connects by the lubricator's Id. The state itself arrives through the wait
                    // started just above.
                    await CommunicationManager.Instance.ComAdapter.ConnectToLubricator(Lubricator.Id);
                    // An exception from the connect or the wait is only logged and does not raise
                    // ConnectionFailed. The finally block frees the guard in every case.
                    if (!await connectionResult)
                    {
                        ConnectionFailed?.Invoke(this, new EventArgs());
                    }
                }
                catch (Exception ex)
                {
                    Logging.Instance.LogException(ex);
                }
                finally
                {
                    IsAlreadyConnecting = false;
                }
            }
        }

        /// <summary>
        /// Errors from the adapter are logged and not passed on, so callers continue as if
        /// disconnected.
        /// </summary>
        private async Task DisconnectFromLubricatorAsync()

        {
            try
            {
                await CommunicationManager.Instance.ComAdapter.DisconnectLubricator();
            }
            catch (Exception e)
            {
                Logging.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Connects if needed and writes the data. When PinOk is false, the data refresh is left to
        /// Instance_PinStatusEvent; when it is true, connection data is requested at once.
        /// </summary>
        public async Task SaveConnectionDataAsync(LubricatorConnectionData data)
        {
            await ConnectToLubricatorAsync();
            await CommunicationManager.Instance.ComAdapter.SetData(data);
            // The handler is removed before it is added, so several saves before a reply still
            // leave one handler.
            if (!PinOk)
            {
                DataTransfer.Instance.PinStatusEvent -= Instance_PinStatusEvent;
                DataTransfer.Instance.PinStatusEvent += Instance_PinStatusEvent;
            }
            else
            {
                CommunicationManager.Instance.ComAdapter.GetConnectionData();
            }

        }

        /// <summary>
        /// PinOk becomes true only on ChangeAccepted.
        /// </summary>
        private void Instance_PinStatusEvent(object sender, PinStatus e)
        {
            PinOk = (e == PinStatus.ChangeAccepted);
            // A wrong PIN, an unmet PIN policy or an accepted change reloads data from the device
            // and ends the subscription. Any other status keeps the handler waiting for a later
            // reply.
            if (e == PinStatus.WrongPin || e == PinStatus.PINPolicyNotFulfilled || e == PinStatus.ChangeAccepted)
            {
                CommunicationManager.Instance.ComAdapter.GetConnectionData();
                DataTransfer.Instance.PinStatusEvent -= Instance_PinStatusEvent;

            }
        }

        /// <summary>
        /// Asks on the main thread whether to retry the connection.
        /// </summary>
        void ShowConnectionFailDialog()
        {
            Device.BeginInvokeOnMainThread(async () =>

            {
                if (await Application.Current.MainPage.DisplayAlert(ResourceLoader.Instance[""]
                , string.Format(ResourceLoader.Instance["Bluetooth_Connection_failed"])
                , ResourceLoader.Instance["Accept"]
                , ResourceLoader.Instance["Cancel"]))
                {

                    // A retry that fails again raises ConnectionFailed, which shows this prompt
                    // again.
                    await ConnectToLubricatorAsync();
                }
            });

        }

        /// <summary>
        /// Stores the adapter's timeout flag and raises Timeout by name, because its setter is
        /// auto-implemented.
        /// </summary>
        private void Instance_ConnectionTimeout(object sender, bool e)
        {
            Timeout = e;
            OnPropertyChanged(nameof(Timeout));
        }

        /// <summary>
        /// Ok gives OK.png and OFF gives OFF.png. Null or any other state falls through to
        /// Attention.png.
        /// </summary>
        private string CheckLubricatorCurrentStatus()
        {
            var state = ConnectionData.DeviceState;
            if(state.HasValue)
            {
                var value = state.GetValueOrDefault();
                if (value != LubricatorStatus.Ok)
                {
                    if (value == LubricatorStatus.OFF)
                    {
                        return "OFF.png";
                    }
                }
                else return "OK.png";
            }
            return "Attention.png";
        }

        private void CheckPurgeProgress(LubricatorConnectionData.ePurgeState purgeState)
        {
            switch (purgeState)
            {
                // Purge runs 1, 2 and 3 all show the active icon; any other state shows the
                // idle icon.
                case LubricatorConnectionData.ePurgeState.Run1:
                    PurgeImage = "Purge_active.png";
                    break;
                case LubricatorConnectionData.ePurgeState.Run2:
                    PurgeImage = "Purge_active.png";
                    break;
                case LubricatorConnectionData.ePurgeState.Run3:
                    PurgeImage = "Purge_active.png";
                    break;
                default:
                    PurgeImage = "Purge.png";
                    break;
            }

            // Requests fresh connection data on each change of purge state. The first packet also
            // counts as a change unless its state equals the field's default value.
            if (oldPurgeState != purgeState)
            {
                CommunicationManager.Instance.ComAdapter.GetConnectionData();
                oldPurgeState = purgeState;
            }
        }

        /// <summary>
        /// While connected, a device in the Ok state gets the red button and an OFF device the
        /// green one. When disconnected, or in any other state, the button is grey and disabled.
        /// </summary>
        private void RefreshOnOffBtnImage()
        {
            if (ConnectionData.DeviceState == LubricatorStatus.Ok && IsConnected)
            {
                OnOffImage = "On_Off_red.png";
                OnOffBtnEnabled = true;
            }
            else if (ConnectionData.DeviceState == LubricatorStatus.OFF && IsConnected)
            {
                OnOffImage = "On_Off_green.png";
                OnOffBtnEnabled = true;
            }
            else
            {
                OnOffImage = "On_Off_grey.png";
                OnOffBtnEnabled = false;
            }
        }


        /// <summary>
        /// Both values are computed on read, so raising their changes is enough to refresh them.
        /// </summary>
        void RefreshDeviceState()
        {
            OnPropertyChanged(nameof(DeviceStateIcon));
            OnPropertyChanged(nameof(DeviceStateText));
        }

        /// <summary>
        /// c is the caption of the tapped field. It becomes SelectedValue and the dialog title,
        /// selects the input layout and loads OldValue and the picker values from ConnectionData.
        /// Nothing happens while another dialog is presented.
        /// </summary>
        void ExecuteEditDialogAction(object c)
        {
            if (!DialogHandler.IsPresenting())
            {
                SelectedValue = c.ToString();
                ShowRuntimeLayout = false;
                EditDialogTitle = SelectedValue;

                // The canister volume is edited with the size picker rather than a text entry.
                if (SelectedValue == ResourceLoader.Instance["Lubricator_Volume"])
                {
                    ShowLcSize = true;
                    ShowEntry = false;
                    ShowDateTimePicker = false;
                    ShowNumericEntry = false;
                    ShowRuntimeLayout = false;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_LastExchange"]
                    || SelectedValue == ResourceLoader.Instance["Lubricator_NextExchange"])
                {
                    ShowEntry = false;
                    ShowLcSize = false;
                    ShowRuntimeLayout = false;
                    ShowDateTimePicker = true;
                    ShowNumericEntry = false;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_MinTemperature"]
                        || SelectedValue == ResourceLoader.Instance["Lubricator_MaxTemperature"]
                        || SelectedValue == ResourceLoader.Instance["Lubricator_NumberPurge"]
                        || SelectedValue == ResourceLoader.Instance["Lubricator_DispenseValue"]
                        || SelectedValue == ResourceLoader.Instance["Lubricator_OverallDispense"]
                        || SelectedValue == ResourceLoader.Instance["Lubricator_RemainingVol"])
                {
                    ShowEntry = false;
                    ShowLcSize = false;
                    ShowRuntimeLayout = false;
                    ShowDateTimePicker = false;
                    ShowNumericEntry = true;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_SetPeriod"])
                {
                    ShowEntry = false;
                    ShowLcSize = false;
                    ShowDateTimePicker = false;
                    ShowNumericEntry = false;
                    ShowRuntimeLayout = true;
                }
                else
                {
                    // Any other caption, such as the lubricant, gets the free-text entry.
                    ShowEntry = true;
                    ShowLcSize = false;
                    ShowDateTimePicker = false;
                    ShowNumericEntry = false;
                    ShowRuntimeLayout = false;
                }

                // Raised again here even though the setters already raise them on change.
                OnPropertyChanged(nameof(ShowLcSize));
                OnPropertyChanged(nameof(ShowEntry));


                if (SelectedValue == ResourceLoader.Instance["Lubricator_Volume"])
                {
                    OldValue = ConnectionData.LcSize.ToString();
                    SelectedLubricatorCanisterType = ConnectionData.LcSize;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_Lubricant"])
                {
                    OldValue = ConnectionData.Lubricant;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_SetPeriod"])
                {
                    // Shows the count and the localized unit name, both unpacked from the stored
                    // SetPeriod byte.
                    OldValue = $"{ConnectionData.SetPeriod.GetRuntimeValue()} {ResourceLoader.Instance[$"RunTimeBaseUnit_{(RunTimeBaseUnit)ConnectionData.SetPeriod.GetRuntimeBase()}"]}";
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_LastExchange"])
                {
                    OldValue = ConnectionData.LastExchange.HasValue ? ConnectionData.LastExchange.Value.Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture) : string.Empty;
                    // With no recorded exchange, the old value stays empty and the picker starts
                    // at the current UTC time.
                    NewDateValue = ConnectionData.LastExchange.HasValue ? ConnectionData.LastExchange.Value : DateTime.UtcNow;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_NextExchange"])
                {
                    // NextExchange always has a value here, so its date is shown and used to seed
                    // the picker directly.
                    OldValue = ConnectionData.NextExchange.Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture);
                    NewDateValue = ConnectionData.NextExchange;
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_MinTemperature"])
                {
                    OldValue = ConnectionData.MinTemperature.ToString();
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_MaxTemperature"])
                {
                    OldValue = ConnectionData.MaxTemperature.ToString();
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_NumberPurge"])
                {
                    OldValue = ConnectionData.NumberPurges.ToString();
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_DispenseValue"])
                {
                    OldValue = ConnectionData.DispenserValue.ToString();
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_OverallDispense"])
                {
                    OldValue = ConnectionData.OverallDispenserValue.ToString();
                }
                else if (SelectedValue == ResourceLoader.Instance["Lubricator_RemainingVol"])
                {
                    OldValue = ConnectionData.RemainingVolume.ToString();
                }

                // An unconfigured lubricator gets the initial configuration dialog instead of the
                // editor, and PinOk is set as in the other two places.
                if (ConnectionData.LubricationSystem == LubricatorType.UNCONF)
                {
                    DialogHandler.PresentDialog(new InitLubConfigDialog(ConnectionData), navigation);
                    PinOk = true;
                }
                else
                {
                    // The editor opens first and a background connect follows, so the link is
                    // being set up while the user types, ready for the save.
                    lubEditor = new Dialogs.Editor();
                    DialogHandler.PresentDialog(lubEditor, navigation);
                    Task.Run(async () =>
                    {
                        await ConnectToLubricatorAsync();
                    });
                }
            }
        }
    }

}
