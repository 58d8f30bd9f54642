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
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());
        }
    }
}
