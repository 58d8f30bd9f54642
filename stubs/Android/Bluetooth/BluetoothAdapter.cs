// Stand-in for Android's android.bluetooth.BluetoothAdapter (Mono.Android): the phone's Bluetooth
// adapter, switched on and off by BluetoothDeviceStandIn.Enabled.
using System;
using Android.Bluetooth.LE;

namespace Android.Bluetooth
{
    /// <summary>
    /// The local Bluetooth adapter. There is one per phone.
    /// </summary>
    public sealed class BluetoothAdapter
    {
        private readonly BluetoothLeScanner bluetoothLeScanner = new BluetoothLeScanner();

        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public bool IsEnabled => BluetoothDeviceStandIn.Enabled;

        public State State => this.IsEnabled ? State.On : State.Off;

        /// <summary>
        /// Null while the adapter is off, as on Android.
        /// </summary>
        public BluetoothLeScanner BluetoothLeScanner => this.IsEnabled ? this.bluetoothLeScanner : null;

        /// <summary>
        /// The device with this address, e.g. "C4:7F:51:0A:10:01", whether or not it is in reach.
        /// Android accepts upper-case hex only.
        /// </summary>
        public BluetoothDevice GetRemoteDevice(string address)
        {
            if (!IsValidAddress(address))
            {
                throw new ArgumentException($"{address} is not a valid Bluetooth address");
            }

            return BluetoothDevice.Get(address);
        }

        private static bool IsValidAddress(string address)
        {
            if (address == null || address.Length != 17)
            {
                return false;
            }

            for (int i = 0; i < address.Length; i++)
            {
                char c = address[i];
                bool valid = i % 3 == 2 ? c == ':' : (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');
                if (!valid)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
