// Stand-in for Android's android.bluetooth.BluetoothDevice (Mono.Android): a remote device by its
// address; connecting reaches the lubricator the Bluetooth stand-in plays under that address.
using System.Collections.Concurrent;
using Android.Content;

namespace Android.Bluetooth
{
    /// <summary>
    /// A remote Bluetooth device. Devices with the same address are the same object.
    /// </summary>
    public sealed class BluetoothDevice
    {
        private static readonly ConcurrentDictionary<string, BluetoothDevice> devices = new ConcurrentDictionary<string, BluetoothDevice>();

        private BluetoothDevice(string address)
        {
            this.Address = address;
        }

        /// <summary>
        /// Upper-case hex pairs joined by ':', e.g. "C4:7F:51:0A:10:01".
        /// </summary>
        public string Address { get; }

        /// <summary>
        /// Starts connecting and returns at once; the callback learns the outcome on a thread of the
        /// connection. A device that is not in reach or does not answer never reports back.
        /// </summary>
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            var gatt = new BluetoothGatt(this, callback);
            gatt.Connect();
            return gatt;
        }

        public override string ToString()
        {
            return this.Address;
        }

        internal static BluetoothDevice Get(string address)
        {
            return devices.GetOrAdd(address.ToUpperInvariant(), a => new BluetoothDevice(a));
        }
    }
}
