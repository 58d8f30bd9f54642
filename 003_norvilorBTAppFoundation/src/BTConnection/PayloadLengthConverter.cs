/*
 * Encodes payload lengths as three big-endian bytes and decodes them back, so 16777215 (2^24 - 1)
 * is the largest length a message can announce.
 */
using System;

namespace norvilor.BTApp.Foundation.BTConnection
{
    public static class PayloadLengthConverter
    {
        public const int maxLength = 16777215;

        public static byte[] Encode(int payloadLength)
        {
            if (payloadLength > maxLength)
            {
                throw new ArgumentException($"The maximum-length that can be encoded is '{maxLength}'. Passed value: '{payloadLength}'", "payloadLength");
            }
            if (payloadLength < 0)
            {
                throw new ArgumentException($"Payload-length must not be negative. Passed value: '{payloadLength}'", "payloadLength");
            }
            // On a little-endian platform buffer[0] is the lowest byte, so reversing the low three
            // bytes gives big-endian order: 21 becomes {0x00, 0x00, 0x15}, hex "000015".
            byte[] buffer = BitConverter.GetBytes(payloadLength);
            return new[] { buffer[2], buffer[1], buffer[0] };
        }

        public static int Decode(byte[] payloadLengthBytes)
        {
            try
            {
                // Reverses the three bytes and adds a zero high byte; an array shorter than three
                // bytes throws and is rewrapped.
                byte[] bufferLittleEndianByteOrder = { payloadLengthBytes[2], payloadLengthBytes[1], payloadLengthBytes[0], 0 };
                return BitConverter.ToInt32(bufferLittleEndianByteOrder, 0);
            }
            catch (Exception e)
            {
                throw new ArgumentException($"Unable to retrieve payloadLength from byte array.", e);
            }
        }
    }
}
