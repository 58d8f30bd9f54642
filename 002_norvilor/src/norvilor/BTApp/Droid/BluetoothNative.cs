/*
 * Runs Bluetooth LE on Android for the app's lubricator features and registers itself as the
 * Xamarin.Forms dependency for IBluetoothNative. Scan results come through one shared scan
 * callback and are passed on with the signal strength appended. ConnectToLubricator resets the
 * static counters in BluetoothVariables and opens a GATT connection. When Android reports the link
 * as up, SetUpAsync runs on the thread pool: it requests the MTU, discovers services and
 * subscribes, then reports Connected and starts RSSI polling. Every GATT request passes through
 * RunOperationAsync, which lets one request run at a time and waits for its callback. The gatt
 * field marks the current connection, and callbacks from any other connection are ignored.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Java.Util;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend;
using Xamarin.Forms;
using BluetoothAdapter = Android.Bluetooth.BluetoothAdapter;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.BluetoothNative))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// Bluetooth LE on Android: scans through BluetoothLeScanCallback and talks to one lubricator
    /// at a time over GATT, through the data service of its MIC module or of its Telit module,
    /// which adds credits and an MTU exchange.
    /// </summary>
    public class BluetoothNative : IBluetoothNative
    {
        /// <summary>
        /// Longest wait for the callback of one GATT operation, and for credits to send with.
        /// </summary>
        private static readonly TimeSpan OperationTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Period of the RSSI timer started in SetUpAsync; the first read happens at once.
        /// </summary>
        private static readonly TimeSpan RssiInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// One instance is kept because StopScan has to be given the same callback that StartScan
        /// used.
        /// </summary>
        private readonly BluetoothLeScanCallback scanCallback = new BluetoothLeScanCallback();
        /// <summary>
        /// Guards changes to gatt, connectionState, rssiTimer and disconnected made by connect,
        /// disconnect, setup and CloseGatt.
        /// </summary>
        private readonly object connectionLock = new object();
        /// <summary>
        /// Has one permit, so only one GATT operation is in flight; RunOperationAsync holds it from
        /// start to callback.
        /// </summary>
        private readonly SemaphoreSlim operationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Starts at zero and is released once per credit notification. Waiters re-check
        /// iSendCredits afterwards, because a release says nothing about how many credits came.
        /// </summary>
        private readonly SemaphoreSlim creditsReceived = new SemaphoreSlim(0);
        /// <summary>
        /// Set by RunOperationAsync before it starts a request. CompleteOperation completes it with
        /// the callback's status, and CloseGatt completes it with false.
        /// </summary>
        private TaskCompletionSource<bool> pendingOperation;
        /// <summary>
        /// Created in SetUpAsync before DiscoverServices, so GattCallback.OnServicesDiscovered
        /// always finds it.
        /// </summary>
        private TaskCompletionSource<bool> servicesDiscovered;
        /// <summary>
        /// Created only by DisconnectLubricator and completed by CloseGatt, which wakes the waiting
        /// disconnect.
        /// </summary>
        private TaskCompletionSource<bool> disconnected;
        /// <summary>
        /// The current connection, or null. Every callback compares its own BluetoothGatt with this
        /// field to drop events from connections that were closed or replaced.
        /// </summary>
        private BluetoothGatt gatt;
        private BluetoothGattCharacteristic dataRead;
        private BluetoothGattCharacteristic dataWrite;
        /// <summary>
        /// creditsWrite is found only on the Telit module, and SendAsync and
        /// OnCharacteristicChanged use its being non-null to decide whether credits apply.
        /// </summary>
        private BluetoothGattCharacteristic creditsRead;
        private BluetoothGattCharacteristic creditsWrite;
        private BluetoothGattCharacteristic mtuRead;
        /// <summary>
        /// Connecting after ConnectToLubricator, Connected after setup succeeds, and NotConnected
        /// after CloseGatt.
        /// </summary>
        private LubricatorConnectionState connectionState;
        /// <summary>
        /// Null until the first StartScan, so the first call always reports the adapter state.
        /// </summary>
        private AdapterInfo.AdapterState? reportedAdapterState;
        private Timer rssiTimer;

        public BluetoothNative()
        {
            scanCallback.OnScanCallbackReceived += ScanCallback_OnScanCallbackReceived;
            // DataTransfer decodes incoming packets, and its results are raised again with this
            // object as sender.
            DataTransfer.Instance.NewDataReceived += (sender, e) => DataReceived?.Invoke(this, e);
        }

        public event EventHandler<ScanData> OnScanCallback;
        public event EventHandler<AdapterInfo> BluetoothStatusChanged;
        public event EventHandler<LubricatorConnectionState> ConnectionChanged;
        public event EventHandler<LubricatorConnectionData> DataReceived;
        public event EventHandler<sbyte> RssiRead;

        public AdapterInfo CurrentAdapterInfo
        {
            get
            {
                var adapter = BluetoothAdapter.DefaultAdapter;
                // A missing adapter counts the same as a disabled one: Error with the localised
                // message.
                return adapter != null && adapter.IsEnabled
                    ? new AdapterInfo { State = AdapterInfo.AdapterState.Ok, Message = string.Empty }
                    : new AdapterInfo { State = AdapterInfo.AdapterState.Error, Message = ResourceLoader.Instance["BluetoothOff_DialogMessage"] };
            }
        }

        /// <summary>
        /// Reports the adapter state when it differs from the last one reported; with the adapter
        /// off there is no scanner and nothing is scanned.
        /// </summary>
        public void StartScan()
        {
            var adapterInfo = CurrentAdapterInfo;
            if (reportedAdapterState != adapterInfo.State)
            {
                reportedAdapterState = adapterInfo.State;
                BluetoothStatusChanged?.Invoke(this, adapterInfo);
            }

            // The null checks end the call quietly when there is no adapter or no LE scanner.
            BluetoothAdapter.DefaultAdapter?.BluetoothLeScanner?.StartScan(scanCallback);
        }

        public void StopScan()
        {
            // Android matches the scan to stop by this same callback instance.
            BluetoothAdapter.DefaultAdapter?.BluetoothLeScanner?.StopScan(scanCallback);
        }

        /// <summary>
        /// Starts connecting and returns; ConnectionChanged reports Connected once the data
        /// service is ready. A lubricator that does not answer reports nothing.
        /// </summary>
        public Task ConnectToLubricator(string id)
        {
            var adapter = BluetoothAdapter.DefaultAdapter;
            lock (connectionLock)
            {
                // A former connection ends without a report, since the Foundation already awaits
                // this one.
                CloseGatt(gatt, report: false);
                // The former connection is closed before the adapter check, so a failed attempt
                // still leaves no connection open.
                if (adapter == null || !adapter.IsEnabled)
                {
                    return Task.CompletedTask;
                }

                // The shared counters and sizes outlive each connection, so they are reset here.
                // Both MTU sizes start at the maximum and are only changed by the MTU callback or
                // the module's MTU notification.
                BluetoothVariables.iSendCredits = 0;
                BluetoothVariables.iReceiveCredits = 0;
                BluetoothVariables.receiveCreditsSubscribed = false;
                BluetoothVariables.receiveDataSubscribed = false;
                BluetoothVariables.mSendUartMtuSize = BluetoothVariables.MAX_MTU_SIZE;
                BluetoothVariables.mReceiveUartMtuSize = BluetoothVariables.MAX_MTU_SIZE;
                // Marks the attempt as under way, so a failure reported through
                // OnConnectionStateChange makes CloseGatt raise NotConnected.
                connectionState = LubricatorConnectionState.Connecting;

                // The app's ids are the addresses with '-' where Android has ':'.
                var device = adapter.GetRemoteDevice(id.Replace('-', ':').ToUpperInvariant());
                // autoConnect is false, so Android connects directly. The callback object routes
                // every GATT event back to this instance.
                gatt = device.ConnectGatt(Android.App.Application.Context, false, new GattCallback(this));
            }

            // Completes at once; the outcome arrives only through ConnectionChanged.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits for the lubricator to confirm the disconnection; ConnectionChanged reports
        /// NotConnected.
        /// </summary>
        public async Task DisconnectLubricator()
        {
            BluetoothGatt connected;
            TaskCompletionSource<bool> confirmation = null;
            lock (connectionLock)
            {
                // Taken under the lock so the gatt that is disconnected is the same one later
                // passed to CloseGatt.
                connected = gatt;
                // Only a fully connected link is asked to disconnect and then awaited. A
                // connection still being set up is closed right away below.
                if (connected != null && connectionState == LubricatorConnectionState.Connected)
                {
                    // Continuations run asynchronously, so code awaiting this does not run inside
                    // CloseGatt while it holds connectionLock.
                    confirmation = disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    connected.Disconnect();
                }
            }

            if (confirmation != null)
            {
                // The wait is capped at OperationTimeout, and the outcome is not checked: the
                // connection is closed either way.
                await Task.WhenAny(confirmation.Task, Task.Delay(OperationTimeout));
            }

            lock (connectionLock)
            {
                // Does nothing if the state callback already closed this connection or a newer one
                // replaced it.
                CloseGatt(connected, report: true);
            }
        }

        /// <summary>
        /// Sends the frame the Foundation encodes, in packets of the agreed MTU less the 3 bytes of
        /// ATT header; on the Telit module each packet takes one credit.
        /// </summary>
        public async Task SendAsync(BTData data)
        {
            // Fields are copied first because CloseGatt can clear them on another thread while
            // packets are being sent.
            var connected = gatt;
            var characteristic = dataWrite;
            if (connected == null || characteristic == null || connectionState != LubricatorConnectionState.Connected)
            {
                throw new InvalidOperationException("No lubricator is connected.");
            }

            byte[] bytes = data.ToByteArray();
            // For example, an MTU of 247 gives packets of 244 bytes, so a 500-byte frame goes out
            // as 244, 244 and 12 bytes.
            int packetSize = BluetoothVariables.mSendUartMtuSize - 3;
            for (int offset = 0; offset < bytes.Length; offset += packetSize)
            {
                byte[] packet = bytes.Skip(offset).Take(packetSize).ToArray();
                if (creditsWrite != null)
                {
                    await TakeSendCreditAsync();
                }

                // Each packet waits for its write callback before the next one starts, which keeps
                // the packets in order.
                await WriteAsync(connected, characteristic, packet);
            }
        }

        private void ScanCallback_OnScanCallbackReceived(object sender, ScanResult result)
        {
            // A result without a raw advertisement record is dropped.
            byte[] record = result.ScanRecord?.GetBytes();
            if (record == null)
            {
                return;
            }

            // The Foundation's decoder reads the signal strength from the byte after the record.
            OnScanCallback?.Invoke(this, new ScanData
            {
                data = record.Concat(new[] { (byte)result.Rssi }).ToArray(),
                BleDevice = result.Device
            });
        }

        /// <summary>
        /// MTU, service discovery, then the subscriptions; the Telit module also exchanges MTUs and
        /// credits. Any failure ends the connection.
        /// </summary>
        private async Task SetUpAsync(BluetoothGatt connected)
        {
            // Any failure here is logged and the link is disconnected. The state callback that
            // follows then closes the connection and reports it.
            try
            {
                // On success OnMtuChanged sets both UART sizes to the MTU Android agreed. A failed
                // request throws and ends the setup.
                await RunOperationAsync(() => connected.RequestMtu(BluetoothVariables.MAX_MTU_SIZE));

                servicesDiscovered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Setup fails if discovery cannot start, if no callback arrives within
                // OperationTimeout, or if the callback reports failure.
                if (!connected.DiscoverServices()
                    || await Task.WhenAny(servicesDiscovered.Task, Task.Delay(OperationTimeout)) != servicesDiscovered.Task
                    || !servicesDiscovered.Task.Result)
                {
                    throw new InvalidOperationException("The services of the lubricator were not discovered.");
                }

                // The MIC service is checked first. With it present no credits apply, so
                // creditsWrite stays null.
                var micService = connected.GetService(BluetoothVariables.DATA_SERVICE_MIC);
                if (micService != null)
                {
                    dataRead = micService.GetCharacteristic(BluetoothVariables.DATA_READ_MIC);
                    await SubscribeAsync(connected, dataRead, BluetoothVariables.NOTIFY_DESCRIPTOR_MIC);
                    BluetoothVariables.receiveDataSubscribed = true;
                    dataWrite = micService.GetCharacteristic(BluetoothVariables.DATA_WRITE_MIC);
                }
                else
                {
                    // A lubricator offering neither data service is disconnected through the catch
                    // below.
                    var telitService = connected.GetService(BluetoothVariables.DATA_SERVICE_TELIT)
                        ?? throw new InvalidOperationException("The lubricator has no data service.");
                    creditsRead = telitService.GetCharacteristic(BluetoothVariables.DATA_READ_CREDITS_TELIT);
                    // The credit and MTU notifications are subscribed before the MTU and credit
                    // writes below, so the module's answers to those writes are received.
                    await SubscribeAsync(connected, creditsRead, BluetoothVariables.NOTIFY_DESCRIPTOR_TELIT);
                    BluetoothVariables.receiveCreditsSubscribed = true;
                    mtuRead = telitService.GetCharacteristic(BluetoothVariables.DATA_READ_MTU_TELIT);
                    await SubscribeAsync(connected, mtuRead, BluetoothVariables.NOTIFY_DESCRIPTOR_TELIT);
                    dataRead = telitService.GetCharacteristic(BluetoothVariables.DATA_READ_TELIT);
                    await SubscribeAsync(connected, dataRead, BluetoothVariables.NOTIFY_DESCRIPTOR_TELIT);
                    BluetoothVariables.receiveDataSubscribed = true;

                    // The largest packet this side takes, as 16-bit little-endian; the module
                    // answers with its own.
                    int mtu = BluetoothVariables.mReceiveUartMtuSize;
                    // For example, 247 is sent as the bytes 0xF7, 0x00.
                    await WriteAsync(connected, telitService.GetCharacteristic(BluetoothVariables.DATA_WRITE_MTU_TELIT), new[] { (byte)mtu, (byte)(mtu >> 8) });

                    creditsWrite = telitService.GetCharacteristic(BluetoothVariables.DATA_WRITE_CREDITS_TELIT);
                    // The local count is raised before the grant is written, so packets arriving
                    // straight after it are counted against it.
                    Interlocked.Add(ref BluetoothVariables.iReceiveCredits, BluetoothVariables.MAX_RECEIVE_CREDITS_COUNT);
                    await WriteAsync(connected, creditsWrite, new[] { (byte)BluetoothVariables.MAX_RECEIVE_CREDITS_COUNT });
                    // A grant that already arrived skips the wait. Otherwise the module must grant
                    // send credits within OperationTimeout.
                    if (Volatile.Read(ref BluetoothVariables.iSendCredits) <= 0 && !await creditsReceived.WaitAsync(OperationTimeout))
                    {
                        throw new TimeoutException("The lubricator granted no credits.");
                    }

                    dataWrite = telitService.GetCharacteristic(BluetoothVariables.DATA_WRITE_TELIT);
                }

                lock (connectionLock)
                {
                    // If the connection was closed or replaced while setting up, nothing is
                    // reported and no timer starts.
                    if (gatt != connected)
                    {
                        return;
                    }

                    connectionState = LubricatorConnectionState.Connected;
                    // The first tick is immediate and then one comes every RssiInterval. Each tick
                    // queues a read behind any GATT operation in progress.
                    rssiTimer = new Timer(_ => ReadRssi(connected), null, TimeSpan.Zero, RssiInterval);
                }

                // Raised outside the lock so handlers run without holding connectionLock.
                ConnectionChanged?.Invoke(this, LubricatorConnectionState.Connected);
            }
            catch (Exception e)
            {
                Logging.Instance.LogException(e);
                connected.Disconnect();
            }
        }

        /// <summary>
        /// Enables notifications on the Android side, then writes the enable value to the
        /// descriptor. The descriptor write completes through OnDescriptorWrite.
        /// </summary>
        private Task SubscribeAsync(BluetoothGatt connected, BluetoothGattCharacteristic characteristic, UUID descriptorUuid)
        {
            if (characteristic == null || !connected.SetCharacteristicNotification(characteristic, true))
            {
                throw new InvalidOperationException("The lubricator offers no notifications.");
            }

            var descriptor = characteristic.GetDescriptor(descriptorUuid)
                ?? throw new InvalidOperationException("The lubricator offers no notifications.");
            return RunOperationAsync(() =>
            {
                descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                return connected.WriteDescriptor(descriptor);
            });
        }

        /// <summary>
        /// The value is set on the characteristic and then written; OnCharacteristicWrite completes
        /// the operation.
        /// </summary>
        private Task WriteAsync(BluetoothGatt connected, BluetoothGattCharacteristic characteristic, byte[] value)
        {
            return RunOperationAsync(() =>
            {
                characteristic.SetValue(value);
                return connected.WriteCharacteristic(characteristic);
            });
        }

        private async Task TakeSendCreditAsync()
        {
            // Takes a credit first and checks afterwards. If the count went below zero, the
            // decrement is undone and the loop waits for a grant. For example, at 0 the count
            // drops to -1 and returns to 0; a grant of 10 then lets the next pass leave 9.
            while (Interlocked.Decrement(ref BluetoothVariables.iSendCredits) < 0)
            {
                Interlocked.Increment(ref BluetoothVariables.iSendCredits);
                // A wait can end while the count is still zero, because releases build up one per
                // grant, so the loop checks again.
                if (!await creditsReceived.WaitAsync(OperationTimeout))
                {
                    throw new TimeoutException("The lubricator granted no credits.");
                }
            }
        }

        /// <summary>
        /// Android runs one GATT operation at a time: each waits for the callback of the one
        /// before.
        /// </summary>
        private async Task RunOperationAsync(Func<bool> start)
        {
            await operationLock.WaitAsync();
            try
            {
                var operation = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Installed before the request starts, so a fast callback already finds it.
                pendingOperation = operation;
                if (!start())
                {
                    throw new InvalidOperationException("The Bluetooth operation could not be started.");
                }

                // A callback that never comes ends the wait after OperationTimeout. The finally
                // block then frees the lock for later operations.
                if (await Task.WhenAny(operation.Task, Task.Delay(OperationTimeout)) != operation.Task)
                {
                    throw new TimeoutException("The lubricator did not answer.");
                }

                // False comes from a failure status or from CloseGatt ending the connection.
                if (!operation.Task.Result)
                {
                    throw new InvalidOperationException("The Bluetooth operation failed.");
                }
            }
            finally
            {
                // Cleared before the lock is released, so the next operation installs its own.
                pendingOperation = null;
                operationLock.Release();
            }
        }

        /// <summary>
        /// Called from the timer. An exception escaping an async void method would be rethrown on
        /// the thread pool, so all of them are caught.
        /// </summary>
        private async void ReadRssi(BluetoothGatt connected)
        {
            try
            {
                await RunOperationAsync(() => connected.ReadRemoteRssi());
            }
            catch (Exception)
            {
                // A lost connection is reported through ConnectionChanged.
            }
        }

        /// <summary>
        /// Must be called under connectionLock. Only the current connection is closed; with report,
        /// its end is reported unless it was never under way.
        /// </summary>
        private void CloseGatt(BluetoothGatt connected, bool report)
        {
            // A stale or null connection is ignored, so a late call never closes a newer
            // connection.
            if (connected == null || connected != gatt)
            {
                return;
            }

            // The timer stops first so no further RSSI reads are queued for the closing
            // connection.
            rssiTimer?.Dispose();
            rssiTimer = null;
            gatt = null;
            dataRead = dataWrite = creditsRead = creditsWrite = mtuRead = null;
            connected.Close();
            // An operation still waiting fails at once instead of waiting out OperationTimeout.
            pendingOperation?.TrySetResult(false);
            disconnected?.TrySetResult(true);

            // Sets NotConnected even when no report is wanted, so later calls see the connection
            // as ended.
            bool wasUnderWay = connectionState != LubricatorConnectionState.NotConnected;
            connectionState = LubricatorConnectionState.NotConnected;
            if (report && wasUnderWay)
            {
                ConnectionChanged?.Invoke(this, LubricatorConnectionState.NotConnected);
            }
        }

        private void OnConnectionStateChange(BluetoothGatt changed, GattStatus status, ProfileState newState)
        {
            if (changed != gatt)
            {
                return;
            }

            // Setup runs on the thread pool, so this callback returns at once while setup waits
            // for further callbacks. Any other state or a failing status closes the connection and
            // reports it.
            if (newState == ProfileState.Connected && status == GattStatus.Success)
            {
                Task.Run(() => SetUpAsync(changed));
            }
            else
            {
                lock (connectionLock)
                {
                    CloseGatt(changed, report: true);
                }
            }
        }

        private void OnCharacteristicChanged(BluetoothGatt changed, BluetoothGattCharacteristic characteristic)
        {
            if (changed != gatt)
            {
                return;
            }

            // A null value is treated as empty, so the length checks below reject it.
            byte[] value = characteristic.GetValue() ?? new byte[0];
            // UUIDs are compared because Android passes a characteristic object here. When a
            // characteristic is not set, its UUID is null and the test is false.
            if (characteristic.Uuid.Equals(dataRead?.Uuid))
            {
                DataTransfer.Instance.HandleIncomingData(value);

                // Each packet received takes one of the credits granted; below the minimum the
                // module gets as many as bring it back to the maximum.
                if (creditsWrite != null && Interlocked.Decrement(ref BluetoothVariables.iReceiveCredits) < BluetoothVariables.MIN_RECEIVE_CREDITS)
                {
                    // With a maximum of 20 and a minimum of 5, for example, the packet that brings
                    // the count to 4 grants 16, back to 20. The grant is sent as one byte.
                    int credits = BluetoothVariables.MAX_RECEIVE_CREDITS_COUNT - Volatile.Read(ref BluetoothVariables.iReceiveCredits);
                    // The count is raised before the grant is written, so the next packets do not
                    // trigger a second grant.
                    Interlocked.Add(ref BluetoothVariables.iReceiveCredits, credits);
                    var characteristicToWrite = creditsWrite;
                    // The write runs apart from the callback, and its failure is only logged.
                    Task.Run(async () =>
                    {
                        try
                        {
                            await WriteAsync(changed, characteristicToWrite, new[] { (byte)credits });
                        }
                        catch (Exception e)
                        {
                            Logging.Instance.LogException(e);
                        }
                    });
                }
            }
            else if (characteristic.Uuid.Equals(creditsRead?.Uuid) && value.Length > 0)
            {
                // The first byte is read unsigned as the number of credits granted.
                Interlocked.Add(ref BluetoothVariables.iSendCredits, value[0]);
                creditsReceived.Release();
            }
            else if (characteristic.Uuid.Equals(mtuRead?.Uuid) && value.Length >= 2)
            {
                // The module's size is 16-bit little-endian, so 0xF4, 0x00 is 244. The send size
                // is only ever lowered by it.
                BluetoothVariables.mSendUartMtuSize = Math.Min(BluetoothVariables.mSendUartMtuSize, value[0] | (value[1] << 8));
            }
        }

        private void OnMtuChanged(BluetoothGatt changed, int mtu, GattStatus status)
        {
            if (changed == gatt && status == GattStatus.Success)
            {
                // Android's agreed MTU replaces both UART sizes on success. The pending request is
                // completed whatever the status.
                BluetoothVariables.mSendUartMtuSize = mtu;
                BluetoothVariables.mReceiveUartMtuSize = mtu;
            }

            CompleteOperation(changed, status);
        }

        private void OnReadRemoteRssi(BluetoothGatt changed, int rssi, GattStatus status)
        {
            if (changed == gatt && status == GattStatus.Success)
            {
                // The RSSI is passed on as a signed byte.
                RssiRead?.Invoke(this, (sbyte)rssi);
            }

            CompleteOperation(changed, status);
        }

        private void CompleteOperation(BluetoothGatt changed, GattStatus status)
        {
            // Only callbacks of the current connection can complete the pending operation.
            if (changed == gatt)
            {
                pendingOperation?.TrySetResult(status == GattStatus.Success);
            }
        }

        /// <summary>
        /// Hands Android's GATT callbacks to the BluetoothNative that connected.
        /// </summary>
        private class GattCallback : BluetoothGattCallback
        {
            private readonly BluetoothNative owner;

            public GattCallback(BluetoothNative owner)
            {
                this.owner = owner;
            }

            public override void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
            {
                owner.OnConnectionStateChange(gatt, status, newState);
            }

            public override void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
            {
                if (gatt == owner.gatt)
                {
                    // Completes the wait in SetUpAsync with whether discovery succeeded.
                    owner.servicesDiscovered?.TrySetResult(status == GattStatus.Success);
                }
            }

            public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
            {
                owner.OnCharacteristicChanged(gatt, characteristic);
            }

            /// <summary>
            /// Characteristic writes and descriptor writes both end the operation started in
            /// RunOperationAsync.
            /// </summary>
            public override void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
            {
                owner.CompleteOperation(gatt, status);
            }

            public override void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
            {
                owner.CompleteOperation(gatt, status);
            }

            public override void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
            {
                owner.OnMtuChanged(gatt, mtu, status);
            }

            public override void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
            {
                owner.OnReadRemoteRssi(gatt, rssi, status);
            }
        }
    }
}
