// Stand-in for Android's Bluetooth LE scan enumerations (Mono.Android): only the values the
// Android head and the Bluetooth stand-in use. The numbers are Android's.
namespace Android.Bluetooth.LE
{
    /// <summary>
    /// Why a scan could not be started.
    /// </summary>
    public enum ScanFailure
    {
        AlreadyStarted = 1
    }

    /// <summary>
    /// Why a scan result is reported.
    /// </summary>
    public enum ScanCallbackType
    {
        AllMatches = 1
    }
}
