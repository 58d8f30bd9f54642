namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// One received advertisement: the raw bytes that Advertisment.GetBroadcastData decodes, and
    /// the native device object of the platform it came from.
    /// </summary>
    public class ScanData
    {
        public byte[] data { get; set; }

        public object BleDevice { get; set; }
    }
}
