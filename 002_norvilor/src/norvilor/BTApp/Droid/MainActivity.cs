using Android.App;
using Android.OS;
using Xamarin.Forms.Platform.Android;
using norvilor.BTApp.Frontend;

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// The activity Android starts: it starts Xamarin.Forms and loads the app.
    /// </summary>
    public class MainActivity : FormsAppCompatActivity
    {
        /// <summary>
        /// The activity last created, through which the platform services reach Android.
        /// </summary>
        internal static MainActivity Instance { get; private set; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            Instance = this;
            base.OnCreate(savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
