// Stand-in for Xamarin.Essentials' DeviceInfo and DeviceDisplay: the values of an Android phone, or
// of a tablet where the environment variable ANDROID_IDIOM is Tablet (as in the Android stand-in).
using System;

namespace Xamarin.Essentials
{
    public enum DeviceType
    {
        Unknown = 0,
        Physical = 1,
        Virtual = 2
    }

    public readonly struct DevicePlatform
    {
        readonly string name;

        DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name ?? string.Empty;
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;

        DeviceIdiom(string name)
        {
            this.name = name;
        }

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public static DeviceIdiom Tablet { get; } = new DeviceIdiom("Tablet");

        public override string ToString() => name ?? string.Empty;
    }

    public static class DeviceInfo
    {
        public static string Manufacturer => "generic";

        public static string Model => "phone";

        public static Version Version => new Version(11, 0);

        public static DevicePlatform Platform => DevicePlatform.Android;

        public static DeviceIdiom Idiom => IsTablet ? DeviceIdiom.Tablet : DeviceIdiom.Phone;

        public static DeviceType DeviceType => DeviceType.Physical;

        internal static bool IsTablet => string.Equals(Environment.GetEnvironmentVariable("ANDROID_IDIOM"), "Tablet", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sizes in pixels; Density is pixels per device-independent unit.
    /// </summary>
    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density)
        {
            Width = width;
            Height = height;
            Density = density;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// A 720 x 1280 pixel portrait screen, or a tablet's 2560 x 1600 landscape one, at density 2,
        /// the same as the Android stand-in's.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => DeviceInfo.IsTablet ? new DisplayInfo(2560, 1600, 2) : new DisplayInfo(720, 1280, 2);
    }
}
