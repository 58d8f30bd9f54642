// Stand-in for Android's android.bluetooth.BluetoothGattDescriptor (Mono.Android): the client
// configuration descriptor that turns notifications of a characteristic on.
using System.Collections.Generic;
using Java.Util;

namespace Android.Bluetooth
{
    public sealed class BluetoothGattDescriptor
    {
        private byte[] value;

        internal BluetoothGattDescriptor(UUID uuid, BluetoothGattCharacteristic characteristic)
        {
            this.Uuid = uuid;
            this.Characteristic = characteristic;
        }

        /// <summary>
        /// The value that turns notifications on: 0x01 0x00.
        /// </summary>
        public static IList<byte> EnableNotificationValue => new byte[] { 0x01, 0x00 };

        public UUID Uuid { get; }

        public BluetoothGattCharacteristic Characteristic { get; }

        public byte[] GetValue()
        {
            return this.value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }
}
