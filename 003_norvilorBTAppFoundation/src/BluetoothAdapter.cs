/*
 * Wraps the platform Bluetooth service, resolved through DependencyService, for the app's
 * lubricator features. It starts and stops scans, connects to one lubricator at a time, and relays
 * native scan, adapter, data, RSSI and connection events as its own events, with the current
 * lubricator as sender. Connecting arms a one-shot 20 s watchdog that any reported state other
 * than Connecting cancels. When the watchdog expires, it retries once after 10 s and then gives up
 * and marks the lubricator NotConnected. SetData, SendPinData and GetConnectionData send a frame
 * through the shared DataTransfer instance and then wait for its AckReceivedEvent to report an
 * Ack.
 */
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Interfaces;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;

namespace norvilor.BTApp.Foundation
{
    public class BluetoothAdapter : ICommunication
    {
        #region instances & fields

        /// <summary>
        /// Resolved once in the constructor; every native call and event subscription in this class
        /// goes through it.
        /// </summary>
        public IBluetoothNative bluetoothNative;

        /// <summary>
        /// Lubricator of the most recent ConnectToLubricator call. It is assigned before the lookup
        /// result is checked, so it holds null when the id was not found. The handlers use it as
        /// event sender and write its ConnectionState and ConnectionData.
        /// </summary>
        private Lubricator lubricatorToConnect;

        /// <summary>
        /// Recreated on each connect attempt by StartTimeoutMonitoring; StopTimeoutMonitoring
        /// disposes it but leaves the reference in place.
        /// </summary>
        private System.Timers.Timer connectingTimeout;

        /// <summary>
        /// Armed by every ConnectToLubricator that finds its lubricator and cleared by a Connected
        /// report or by ConnectAgain; it decides whether a watchdog expiry retries or gives up.
        /// </summary>
        private bool canConnectAgain;


        #endregion

        #region properties

        public TimeSpan ScanInterval { get; set; } = TimeSpan.FromMilliseconds(500);

        #endregion


        #region internal methods

        public bool IsEnabled { get; set; }

        public bool IsScanning { get; set; }

        #endregion

        /// <summary>
        /// Shared by the three send methods to await an Ack event under a timeout token.
        /// </summary>
        MultiSignalTask BtSignalTask;


        public BluetoothAdapter()
        {
            DependencyService.Get<IPermissionHandler>().CheckPermission(PermissionRequestCodes.LocationRequest);
            bluetoothNative = DependencyService.Get<IBluetoothNative>();
            BtSignalTask = new MultiSignalTask();
        }

        public AdapterInfo CurrentAdapterInfo
        {
            get
            {
                return bluetoothNative.CurrentAdapterInfo;
            }
        }
        public event EventHandler<ScanData> LubricatorBroadcastReceived;

        public event EventHandler<AdapterInfo> AdapterStatusChanged;

        public event EventHandler<LubricatorConnectionState> LubricatorConnectionChanged;

        public event EventHandler<bool> ConnectionTimeout;

        public event EventHandler<LubricatorConnectionData> NewDataReceived;

        public event EventHandler<SByte> NewRssiReceived;

        /// <summary>
        /// Stores the data on the lubricator before sending, so ConnectToLubricator must already
        /// have set lubricatorToConnect. DataTransfer lets SetData bypass its request semaphore, so
        /// the frame goes out at once. The returned task ends when an Ack is seen or when the token
        /// from GetTimeoutSecondsToken(3) ends the wait.
        /// </summary>
        public Task SetData(LubricatorConnectionData connectionData)
        {
            lubricatorToConnect.ConnectionData = connectionData;

            return Task.Run(async () =>
            {
                await DataTransfer.Instance.SendAsync(new BTData(BTCommand.SetData, BTDataType.All, connectionData));
                // The handler is attached to AckReceivedEvent only for the length of this wait and
                // is removed through the second lambda; the predicate accepts only Ack.
                await BtSignalTask.WaitForEventAsync<BTCommand>(addEventHandler: (EventHandler<BTCommand> handler) =>
                {
                    DataTransfer.Instance.AckReceivedEvent += handler;
                }, removeEventHandler: (EventHandler<BTCommand> handler) =>
                {
                    DataTransfer.Instance.AckReceivedEvent -= handler;
                }, predicate: (BTCommand e) =>
                {
                    return e == BTCommand.Ack;
                }, BtSignalTask.GetTimeoutSecondsToken(3));
            });
        }

        /// <summary>
        /// The lookup runs on the caller's thread and the rest on the thread pool. An unknown id
        /// yields a task that completes without raising any event.
        /// </summary>
        public Task ConnectToLubricator(string id)
        {
            lubricatorToConnect = LubricatorAccess.Shared.Get(id);

            return Task.Run(async () =>
            {
                if (lubricatorToConnect != null)
                {

                    canConnectAgain = true;

                    lubricatorToConnect.ConnectionState = LubricatorConnectionState.Connecting;
                    LubricatorConnectionChanged?.Invoke(lubricatorToConnect, lubricatorToConnect.ConnectionState);


                    // Removing before adding keeps each handler subscribed exactly once, even when
                    // connect is called again by the retry in ConnectAgain.
                    bluetoothNative.DataReceived -= BluetoothNative_DataReceived;
                    bluetoothNative.DataReceived += BluetoothNative_DataReceived;

                    bluetoothNative.ConnectionChanged -= BluetoothNative_ConnectionChanged;
                    bluetoothNative.ConnectionChanged += BluetoothNative_ConnectionChanged;

                    bluetoothNative.RssiRead -= BluetoothNative_RssiRead;
                    bluetoothNative.RssiRead += BluetoothNative_RssiRead;

                    // The watchdog starts before the native connect is awaited, so a connect that
                    // never reports back still times out after 20 s.
                    StartTimeoutMonitoring();

                    await bluetoothNative.ConnectToLubricator(lubricatorToConnect.Id);
                }
            });
        }

        private void BluetoothNative_RssiRead(object sender, SByte e)
        {
            NewRssiReceived?.Invoke(lubricatorToConnect, e);
        }

        private void BluetoothNative_DataReceived(object sender, LubricatorConnectionData e)
        {
            lubricatorToConnect.ConnectionData = e;

            NewDataReceived?.Invoke(lubricatorToConnect, e);
        }

        private void BluetoothNative_ConnectionChanged(object sender, LubricatorConnectionState e)
        {
            // Connected, NotConnected or any other settled state ends the watchdog.
            if (e != LubricatorConnectionState.Connecting)
            {
                StopTimeoutMonitoring();
            }

            if (e == LubricatorConnectionState.Connected)
            {
                // A successful connect uses up the retry allowance; the next ConnectToLubricator
                // arms it again.
                canConnectAgain = false;
            }
            else if (e == LubricatorConnectionState.NotConnected)
            {
                // Detached on NotConnected and reattached by ConnectToLubricator.
                // DisconnectLubricator leaves it attached, so a NotConnected report after a
                // disconnect is still handled here.
                bluetoothNative.ConnectionChanged -= BluetoothNative_ConnectionChanged;
            }

            lubricatorToConnect.ConnectionState = e;
            LubricatorConnectionChanged?.Invoke(lubricatorToConnect, e);
        }

        private void ConnectionTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            ConnectionTimeout?.Invoke(this, true);
            // On the first time-out it waits 10 s, disconnects and reconnects, which re-arms the
            // watchdog. The retry clears canConnectAgain once its connect is under way, so on a
            // second time-out it gives up.
            ConnectAgain(canConnectAgain);
        }

        private void StartTimeoutMonitoring()
        {
            // Raising false first tells listeners that a new attempt is under way, as the
            // counterpart to the true raised on expiry.
            ConnectionTimeout?.Invoke(this, false);

            // A new timer is created on every connect attempt, so the one of an attempt still
            // under way is stopped first.
            StopTimeoutMonitoring();
            connectingTimeout = new System.Timers.Timer();

            // 20000 ms gives a single 20 s window; with AutoReset false the timer fires at most
            // once.
            connectingTimeout.Interval = 20000;
            connectingTimeout.Elapsed += ConnectionTimeout_Elapsed;
            connectingTimeout.AutoReset = false;
            connectingTimeout.Start();
        }

        private void StopTimeoutMonitoring()
        {
            if (connectingTimeout != null)
            {
                // Detached before stopping so that this timer no longer calls
                // ConnectionTimeout_Elapsed once it is stopped.
                connectingTimeout.Elapsed -= ConnectionTimeout_Elapsed;
                connectingTimeout.Stop();
                connectingTimeout.Close();
                connectingTimeout.Dispose();
            }
        }

        private void ConnectAgain(bool canConnect)
        {
            if (canConnect)
            {
                Task.Run(async () =>
                {

                    await Task.Delay(TimeSpan.FromSeconds(10));
                    await DisconnectLubricator();
                    await ConnectToLubricator(lubricatorToConnect.Id);
                    // The connect armed the flag again, as for a request of the user's.
                    canConnectAgain = false;
                });
            }
            else
            {
                // Giving up does not wait for the disconnect. The state is set to NotConnected and
                // announced right away, while the disconnect runs in the background.
                Task.Run(async () =>
                {

                    await DisconnectLubricator();
                });

                lubricatorToConnect.ConnectionState = LubricatorConnectionState.NotConnected;
                LubricatorConnectionChanged?.Invoke(lubricatorToConnect, lubricatorToConnect.ConnectionState);
            }

            // Runs synchronously before the delayed retry task, so the flag is false during the 10
            // s wait; the retry's own connect arms it again until the retry task clears it.
            canConnectAgain = false;
        }


        /// <summary>
        /// Stops the watchdog and detaches the data and RSSI handlers, but keeps ConnectionChanged
        /// attached so the resulting state report can still be relayed.
        /// </summary>
        public Task DisconnectLubricator()
        {
            return Task.Run(() =>
            {
                StopTimeoutMonitoring();


                bluetoothNative.DisconnectLubricator();

                bluetoothNative.DataReceived -= BluetoothNative_DataReceived;
                bluetoothNative.RssiRead -= BluetoothNative_RssiRead;
            });
        }

        /// <summary>
        /// A running scan is stopped first, which also detaches the handlers, and they are then
        /// attached once. Adapter status changes are forwarded only while a scan is active.
        /// </summary>
        public void StartScanForLubricators()
        {
            if (IsScanning)
                StopScanForLubricators();

            bluetoothNative.OnScanCallback -= BluetoothNative_OnScanCallback;
            bluetoothNative.OnScanCallback += BluetoothNative_OnScanCallback;

            bluetoothNative.BluetoothStatusChanged -= BluetoothNative_BluetoothStatusChanged;
            bluetoothNative.BluetoothStatusChanged += BluetoothNative_BluetoothStatusChanged;

            bluetoothNative.StartScan();

            // Set only after StartScan returns, so if StartScan throws, IsScanning stays false.
            IsScanning = true;

        }

        private void BluetoothNative_BluetoothStatusChanged(object sender, AdapterInfo e)
        {
            AdapterStatusChanged?.Invoke(this, e);
        }

        private void BluetoothNative_OnScanCallback(object sender, ScanData result)
        {
            LubricatorBroadcastReceived?.Invoke(this, result);
        }



        public void StopScanForLubricators()
        {
            IsScanning = false;

            bluetoothNative.OnScanCallback -= BluetoothNative_OnScanCallback;
            bluetoothNative.BluetoothStatusChanged -= BluetoothNative_BluetoothStatusChanged;
            bluetoothNative.StopScan();

        }

        #region overrides

        public override string ToString()
        {
            return "BluetoothAdapter";
        }

        /// <summary>
        /// Fire-and-forget: the task is not returned, so the caller learns nothing of the Ack or a
        /// timeout. Pin frames bypass DataTransfer's semaphore.
        /// </summary>
        public void SendPinData(PinStatus pinStatus, string pin)
        {
            Task.Run(async () =>
            {
                await DataTransfer.Instance.SendAsync(new BTData(pinStatus, pin));
                await BtSignalTask.WaitForEventAsync<BTCommand>(addEventHandler: (EventHandler<BTCommand> handler) =>
                {
                    DataTransfer.Instance.AckReceivedEvent += handler;
                }, removeEventHandler: (EventHandler<BTCommand> handler) =>
                {
                    DataTransfer.Instance.AckReceivedEvent -= handler;
                }, predicate: (BTCommand e) =>
                {
                    return e == BTCommand.Ack;
                }, BtSignalTask.GetTimeoutSecondsToken(3));
            });
        }


        #endregion

        #region
        /// <summary>
        /// GetData is not exempt from DataTransfer's semaphore, so this send may wait up to 4000 ms
        /// for an earlier request to be acknowledged. As with SendPinData, the task is discarded.
        /// </summary>
        public void GetConnectionData()
        {
            Task.Run(async () =>
            {
                await Task.Delay(10);
                await DataTransfer.Instance.SendAsync(new BTData(BTCommand.GetData, BTDataType.All, null));
                await BtSignalTask.WaitForEventAsync<BTCommand>(addEventHandler: (EventHandler<BTCommand> handler) =>
                {
                    DataTransfer.Instance.AckReceivedEvent += handler;
                }, removeEventHandler: (EventHandler<BTCommand> handler) =>
                {
                    DataTransfer.Instance.AckReceivedEvent -= handler;
                }, predicate: (BTCommand e) =>
                {
                    return e == BTCommand.Ack;
                }, BtSignalTask.GetTimeoutSecondsToken(3));
            });
        }
        #endregion





    }
}
