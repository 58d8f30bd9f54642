using System;
using System.Linq;

namespace norvilor.BTApp.Foundation.Support
{
    /// <summary>
    /// Random values for simulated lubricators. Upper bounds are inclusive.
    /// </summary>
    public static class Randomization
    {
        private static readonly Random random = new Random();
        private static readonly object randomLock = new object();

        /// <summary>
        /// A MAC address of the given number of bytes, e.g. "AB-12-CD-34-EF-56" for 6.
        /// </summary>
        public static string GenerateRandomId(int byteCount)
        {
            var bytes = new byte[byteCount];
            lock (randomLock)
            {
                random.NextBytes(bytes);
            }
            return BitConverter.ToString(bytes);
        }

        /// <summary>
        /// True with the given probability in percent.
        /// </summary>
        public static bool GenerateRandomBoolean(int percent)
        {
            return GenerateRandomInt(0, 99) < percent;
        }

        public static int GenerateRandomInt(int min, int max)
        {
            lock (randomLock)
            {
                return random.Next(min, max + 1);
            }
        }

        public static sbyte GenerateRandomSByte(int min, int max)
        {
            return (sbyte)GenerateRandomInt(Math.Max(min, sbyte.MinValue), Math.Min(max, sbyte.MaxValue));
        }

        public static T GenerateRandomOneOf<T>(params T[] values)
        {
            return values[GenerateRandomInt(0, values.Length - 1)];
        }

        public static TEnum GenerateRandomEnum<TEnum>() where TEnum : struct
        {
            return GenerateRandomOneOf(Enum.GetValues(typeof(TEnum)).Cast<TEnum>().ToArray());
        }
    }
}
