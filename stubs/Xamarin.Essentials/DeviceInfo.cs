// Stand-in for Xamarin.Essentials' DeviceInfo and DeviceDisplay: the values of an Android phone.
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

        public override string ToString() => name ?? string.Empty;
    }

    public static class DeviceInfo
    {
        public static string Manufacturer => "generic";

        public static string Model => "phone";

        public static Version Version => new Version(11, 0);

        public static DevicePlatform Platform => DevicePlatform.Android;

        public static DeviceIdiom Idiom => DeviceIdiom.Phone;

        public static DeviceType DeviceType => DeviceType.Physical;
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
        /// A 720 x 1280 pixel portrait screen at density 2, the same as the Android stand-in's.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo(720, 1280, 2);
    }
}
