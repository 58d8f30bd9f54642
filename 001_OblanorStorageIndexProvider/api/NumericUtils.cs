using System;

namespace Oblanor.Storage.Index.Api
{
    /// <summary>
    /// Turns numbers into strings whose ordinal order is the order of the numbers, as Lucene's
    /// prefix coding at shift 0: a leading char (0x60 for int, 0x20 for long), then the value with
    /// its sign bit flipped, 7 bits per char, highest bits first. Floats and doubles are coded
    /// through their bits made sortable.
    /// </summary>
    public static class NumericUtils
    {
        private const char SHIFT_START_LONG = (char)0x20;
        private const char SHIFT_START_INT = (char)0x60;

        public static string LongToPrefixCoded(long val)
        {
            // 64 bits need ten 7-bit chars.
            int nChars = 63 / 7 + 1;
            char[] buffer = new char[nChars + 1];
            buffer[0] = SHIFT_START_LONG;
            ulong sortableBits = (ulong)val ^ 0x8000000000000000UL;
            while (nChars >= 1)
            {
                buffer[nChars--] = (char)(sortableBits & 0x7f);
                sortableBits >>= 7;
            }
            return new string(buffer);
        }

        public static string IntToPrefixCoded(int val)
        {
            int nChars = 31 / 7 + 1;
            char[] buffer = new char[nChars + 1];
            buffer[0] = SHIFT_START_INT;
            uint sortableBits = (uint)val ^ 0x80000000U;
            while (nChars >= 1)
            {
                buffer[nChars--] = (char)(sortableBits & 0x7f);
                sortableBits >>= 7;
            }
            return new string(buffer);
        }

        public static string DoubleToPrefixCoded(double val)
        {
            return LongToPrefixCoded(DoubleToSortableLong(val));
        }

        public static string FloatToPrefixCoded(float val)
        {
            return IntToPrefixCoded(FloatToSortableInt(val));
        }

        /// <summary>
        /// Negative values have their bits other than the sign inverted, so that the bits compare
        /// as signed longs in the order of the doubles.
        /// </summary>
        private static long DoubleToSortableLong(double val)
        {
            long f = BitConverter.DoubleToInt64Bits(val);
            if (f < 0)
            {
                f ^= 0x7fffffffffffffffL;
            }
            return f;
        }

        private static int FloatToSortableInt(float val)
        {
            int f = BitConverter.ToInt32(BitConverter.GetBytes(val), 0);
            if (f < 0)
            {
                f ^= 0x7fffffff;
            }
            return f;
        }
    }
}
