/*
 * Converts between bytes and uppercase hex text, two digits per byte, for the ASCII BLE message
 * frame.
 */
using System;
using System.Linq;

namespace norvilor.BTApp.Foundation.BTConnection
{
    public static class HexConverter
    {
        public static string Encode(params byte[] data) //hex
        {
            if (data == null || (data.Length == 0))
            {
                return string.Empty;
            }
            // For example, {0x0F, 0xA0} gives "0FA0", and null or an empty array gives an empty
            // string.
            return string.Concat(Array.ConvertAll(data, b => b.ToString("X2")));
        }

        public static byte[] Decode(string hexString) //hex
        {
            if (String.IsNullOrWhiteSpace(hexString))
            {
                return new byte[0];
            }
            try
            {
                // Converts the two-character pair at each even index; an odd-length or non-hex
                // string throws and is rewrapped as an ArgumentException.
                return Enumerable.Range(0, hexString.Length)
                    .Where(x => x % 2 == 0)
                    .Select(x => Convert.ToByte(hexString.Substring(x, 2), 16))
                    .ToArray();
            }
            catch (Exception e)
            {
                throw new ArgumentException("Unable to decode hex-string into byte array.", e);
            }
        }
    }
}
