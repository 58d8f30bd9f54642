// Stand-in for Android's java.util.UUID (Mono.Android's Java.Util.UUID): only the members the
// Android head and the Bluetooth stand-in use.
using System;

namespace Java.Util
{
    /// <summary>
    /// An immutable 128-bit identifier; two instances with the same value are equal.
    /// </summary>
    public sealed class UUID
    {
        private readonly Guid value;

        private UUID(Guid value)
        {
            this.value = value;
        }

        /// <summary>
        /// Parses the standard 8-4-4-4-12 hex form, in either case.
        /// </summary>
        public static UUID FromString(string name)
        {
            return new UUID(Guid.Parse(name));
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && other.value == this.value;
        }

        public override int GetHashCode()
        {
            return this.value.GetHashCode();
        }

        /// <summary>
        /// Lower-case 8-4-4-4-12 form, as Java prints it.
        /// </summary>
        public override string ToString()
        {
            return this.value.ToString("D");
        }
    }
}
