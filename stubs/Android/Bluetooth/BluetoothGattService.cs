// Stand-in for Android's android.bluetooth.BluetoothGattService (Mono.Android): a service of the
// lubricator the Bluetooth stand-in plays, as the phone sees it after discovery.
using System.Collections.Generic;
using System.Linq;
using Java.Util;

namespace Android.Bluetooth
{
    public sealed class BluetoothGattService
    {
        private readonly List<BluetoothGattCharacteristic> characteristics = new List<BluetoothGattCharacteristic>();

        internal BluetoothGattService(UUID uuid)
        {
            this.Uuid = uuid;
        }

        public UUID Uuid { get; }

        internal IEnumerable<BluetoothGattCharacteristic> Characteristics => this.characteristics;

        /// <summary>
        /// Null when the service has no such characteristic.
        /// </summary>
        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid)
        {
            return this.characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
        }

        internal BluetoothGattCharacteristic AddCharacteristic(UUID uuid)
        {
            var characteristic = new BluetoothGattCharacteristic(uuid);
            this.characteristics.Add(characteristic);
            return characteristic;
        }
    }
}
