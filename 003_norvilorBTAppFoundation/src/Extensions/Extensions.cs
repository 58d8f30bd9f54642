/*
 * Byte helpers for packed values and MAC strings. The nibble pair and the runtime pair each split
 * one byte, and GetSetPeriod packs a unit and a value back into one byte.
 */
using System;


namespace norvilor.BTApp.Foundation.Extensions
{
    public static class Extensions
    {
        public static byte HiNibble(this byte b)
        {
            return (byte)((b & 0xF0) >> 4);
        }

        public static byte LoNibble(this byte b)
        {
            return (byte)(b & 0x0F);
        }

        /// <summary>
        /// Each separated part is parsed as hex; e.g. "01-AB-FF" gives {0x01, 0xAB, 0xFF}.
        /// </summary>
        public static byte[] MacStringToByteArray(this string hex, char splitChar = '-')
        {
            var hexArray = hex.Split(splitChar);
            byte[] bytes = new byte[hexArray.Length];

            for (int i = 0; i < hexArray.Length; i++)
                bytes[i] = Convert.ToByte(hexArray[i], 16);

            return bytes;
        }

        public static byte GetRuntimeBase(this byte b)
        {
            // The top two bits are the base and the low six bits the value: 0xC5 gives 3 here and
            // 0x05 from GetRuntimeValue.
            return (byte)((b & 0xC0) >> 6);
        }

        public static byte GetRuntimeValue(this byte b)
        {
            return (byte)(b & 0x3F);
        }

        public static byte GetSetPeriod(this RunTimeBaseUnit? unit, int value)
        {
            // Inverse of the split: an enum value of 2 with value 5 gives 0x85; a null unit throws
            // on .Value.
            return (byte)(((byte)unit.Value << 6) | (byte)value);
        }
    }
}
