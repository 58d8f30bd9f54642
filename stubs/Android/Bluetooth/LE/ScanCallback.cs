// Stand-in for Android's android.bluetooth.le.ScanCallback (Mono.Android): the scanner of the
// Bluetooth stand-in calls it as Android's scanner does.
namespace Android.Bluetooth.LE
{
    /// <summary>
    /// Receives the results of a Bluetooth LE scan. The scanner calls it on a thread of its own.
    /// </summary>
    public abstract class ScanCallback
    {
        public virtual void OnScanFailed(ScanFailure errorCode)
        {
        }

        public virtual void OnScanResult(ScanCallbackType callbackType, ScanResult result)
        {
        }
    }
}
