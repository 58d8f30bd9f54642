// Stand-in for Android's android.bluetooth.le.ScanRecord (Mono.Android): the raw advertising
// payload of a lubricator the Bluetooth stand-in plays.
namespace Android.Bluetooth.LE
{
    /// <summary>
    /// The advertising payload as received over the air: length-prefixed fields, padded with zeros
    /// to the 31 bytes of a legacy advertisement.
    /// </summary>
    public sealed class ScanRecord
    {
        private readonly byte[] bytes;

        internal ScanRecord(byte[] bytes)
        {
            this.bytes = bytes;
        }

        /// <summary>
        /// Returns a copy, so callers may change it.
        /// </summary>
        public byte[] GetBytes()
        {
            return (byte[])this.bytes.Clone();
        }
    }
}
