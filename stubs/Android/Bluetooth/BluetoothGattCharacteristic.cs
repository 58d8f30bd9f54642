// Stand-in for Android's android.bluetooth.BluetoothGattCharacteristic (Mono.Android): a
// characteristic of the lubricator the Bluetooth stand-in plays, as the phone sees it.
using System.Collections.Generic;
using System.Linq;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// Holds the value to write next, or the value last notified.
    /// </summary>
    public sealed class BluetoothGattCharacteristic
    {
        private readonly List<BluetoothGattDescriptor> descriptors = new List<BluetoothGattDescriptor>();
        private byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid)
        {
            this.Uuid = uuid;
        }

        public UUID Uuid { get; }

        /// <summary>
        /// Set by BluetoothGatt.SetCharacteristicNotification: only then are notifications handed to
        /// the callback.
        /// </summary>
        internal bool NotificationsEnabled { get; set; }

        public byte[] GetValue()
        {
            return this.value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        /// <summary>
        /// Null when the characteristic has no such descriptor.
        /// </summary>
        public BluetoothGattDescriptor GetDescriptor(UUID uuid)
        {
            return this.descriptors.FirstOrDefault(d => d.Uuid.Equals(uuid));
        }

        internal void AddDescriptor(UUID uuid)
        {
            this.descriptors.Add(new BluetoothGattDescriptor(uuid, this));
        }
    }
}
