/*
 * Builds and reads PIN payloads. A payload is a status byte followed by the PIN digits, and
 * decoding also reads a two-byte timeout where one applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace norvilor.BTApp.Foundation.BTConnection
{
    public static class PinConverter
    {
        public static byte[] EncodePin(PinStatus pinStatus, string pin)
        {
            List<byte> payload = new List<byte>();
            payload.Add((byte)pinStatus);

            // double values of pin
            var doublePin = new StringBuilder(); // loop to avoid culture exceptions
            var pinBytes = Encoding.ASCII.GetBytes(pin);
            foreach (var digit in pinBytes)
            {
                // Each ASCII digit code is doubled, e.g. '5' (53) becomes 106, the letter 'j'; a
                // four-digit PIN therefore yields one status byte plus four such bytes.
                doublePin.Append(Convert.ToChar(Convert.ToInt16(digit) * 2));
            }
            payload.AddRange(Encoding.ASCII.GetBytes(doublePin.ToString()));

            return payload.ToArray();
        }

        public static PinStatus DecodePinStatus(byte[] data, int startIndex)
        {
            return (PinStatus)data[startIndex];
        }

        public static ushort DecodeTimeout(byte[] data, int startIndex)
        {
            // Two bytes in platform byte order, e.g. {0x2C, 0x01} gives 300 on little-endian.
            return BitConverter.ToUInt16(new[] { data[startIndex], data[startIndex + 1] }, 0);
        }
    }
}
