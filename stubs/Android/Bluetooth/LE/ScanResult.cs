// Stand-in for Android's android.bluetooth.le.ScanResult (Mono.Android): one received
// advertisement of a lubricator the Bluetooth stand-in plays.
namespace Android.Bluetooth.LE
{
    /// <summary>
    /// The device that advertised, the signal strength it was received with and its advertising
    /// record.
    /// </summary>
    public sealed class ScanResult
    {
        internal ScanResult(BluetoothDevice device, int rssi, ScanRecord scanRecord)
        {
            this.Device = device;
            this.Rssi = rssi;
            this.ScanRecord = scanRecord;
        }

        public BluetoothDevice Device { get; }

        /// <summary>
        /// Received signal strength in dBm.
        /// </summary>
        public int Rssi { get; }

        public ScanRecord ScanRecord { get; }
    }
}
