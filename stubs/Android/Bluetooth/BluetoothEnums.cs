// Stand-in for Android's Bluetooth enumerations (Mono.Android): only the values the Android head
// and the Bluetooth stand-in use. The numbers are Android's.
namespace Android.Bluetooth
{
    /// <summary>
    /// Power state of the local Bluetooth adapter.
    /// </summary>
    public enum State
    {
        Off = 10,
        On = 12
    }

    /// <summary>
    /// Connection state reported by BluetoothGattCallback.OnConnectionStateChange.
    /// </summary>
    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2
    }

    /// <summary>
    /// Result of a GATT operation.
    /// </summary>
    public enum GattStatus
    {
        Success = 0,
        Failure = 257
    }
}
