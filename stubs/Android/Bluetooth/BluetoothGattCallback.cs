// Stand-in for Android's android.bluetooth.BluetoothGattCallback (Mono.Android): the outcome of
// every GATT call and the notifications of the lubricator the Bluetooth stand-in plays.
namespace Android.Bluetooth
{
    /// <summary>
    /// Called one at a time, in order, on a thread of the connection.
    /// </summary>
    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, GattStatus status, ProfileState newState)
        {
        }

        public virtual void OnServicesDiscovered(BluetoothGatt gatt, GattStatus status)
        {
        }

        /// <summary>
        /// A notification: the characteristic holds the bytes received.
        /// </summary>
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
        }

        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, GattStatus status)
        {
        }

        public virtual void OnDescriptorWrite(BluetoothGatt gatt, BluetoothGattDescriptor descriptor, GattStatus status)
        {
        }

        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, GattStatus status)
        {
        }

        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, GattStatus status)
        {
        }
    }
}
