// Stand-in for Android's android.bluetooth.le.BluetoothLeScanner (Mono.Android): while a scan
// runs, every lubricator the Bluetooth stand-in plays that is in reach advertises.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.Bluetooth.LE
{
    /// <summary>
    /// Reports each advertising lubricator to every running scan at once when a scan starts and
    /// then once per BluetoothDeviceStandIn.AdvertisingInterval, on the main thread.
    /// </summary>
    public sealed class BluetoothLeScanner
    {
        private readonly object scansLock = new object();
        private readonly List<ScanCallback> scans = new List<ScanCallback>();
        private Timer advertisingTimer;

        internal BluetoothLeScanner()
        {
        }

        /// <summary>
        /// A callback that already scans gets OnScanFailed(AlreadyStarted), as on Android.
        /// </summary>
        public void StartScan(ScanCallback callback)
        {
            lock (this.scansLock)
            {
                if (this.scans.Contains(callback))
                {
                    callback.OnScanFailed(ScanFailure.AlreadyStarted);
                    return;
                }

                this.scans.Add(callback);
                if (this.advertisingTimer == null)
                {
                    this.advertisingTimer = new Timer(this.Advertise, null, TimeSpan.Zero, BluetoothDeviceStandIn.AdvertisingInterval);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(_ => this.Advertise(callback));
                }
            }
        }

        public void StopScan(ScanCallback callback)
        {
            lock (this.scansLock)
            {
                this.scans.Remove(callback);
                if (this.scans.Count == 0 && this.advertisingTimer != null)
                {
                    this.advertisingTimer.Dispose();
                    this.advertisingTimer = null;
                }
            }
        }

        private void Advertise(object state)
        {
            ScanCallback[] receivers;
            lock (this.scansLock)
            {
                receivers = state is ScanCallback callback ? new[] { callback } : this.scans.ToArray();
            }

            if (!BluetoothDeviceStandIn.Enabled)
            {
                return;
            }

            foreach (var lubricator in BluetoothDeviceStandIn.Lubricators.ToArray())
            {
                if (!lubricator.Advertises)
                {
                    continue;
                }

                var result = new ScanResult(BluetoothDevice.Get(lubricator.Address), lubricator.Rssi, new ScanRecord(lubricator.EncodeAdvertisement()));
                foreach (var receiver in receivers)
                {
                    lock (this.scansLock)
                    {
                        if (!this.scans.Contains(receiver))
                        {
                            continue;
                        }
                    }

                    // Android delivers scan results on the main thread.
                    Xamarin.Forms.Platform.Android.Screen.Post(() => receiver.OnScanResult(ScanCallbackType.AllMatches, result));
                }
            }
        }
    }
}
