// Stand-in for Android's Context with its resources: the display metrics of a phone.
using Android.Content.Res;
using Android.Util;

namespace Android.Content
{
    public partial class Context
    {
        public Resources Resources { get; } = new Resources();
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        /// <summary>
        /// A 720 x 1280 pixel screen at density 2, the same as the Xamarin.Essentials stand-in's.
        /// </summary>
        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics { Density = 2f };
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        /// <summary>
        /// Pixels per density-independent pixel.
        /// </summary>
        public float Density { get; set; }
    }
}
