/*
 * Receives Bluetooth LE scan callbacks from Android and passes each scan result on to subscribers
 * of OnScanCallbackReceived. Scan failures go only to the base handler and raise no event.
 */
using System;
using Android.Bluetooth.LE;
using Android.Runtime;
using Android.Util;

namespace norvilor.BTApp.Droid
{
    class BluetoothLeScanCallback : ScanCallback
    {
        public event EventHandler<ScanResult> OnScanCallbackReceived;

        public override void OnScanFailed([GeneratedEnum] ScanFailure errorCode)
        {
            base.OnScanFailed(errorCode);
        }

        public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
        {
            base.OnScanResult(callbackType, result);

            OnScanCallbackReceived?.Invoke(this, result);
        }
    }
}
