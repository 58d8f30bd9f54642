// Stand-in for Android's input method service: the activity's window and the manager that hides
// the soft keyboard. No keyboard is drawn; the manager counts the hides the app asks for.
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Content
{
    public partial class Context
    {
        public const string InputMethodService = "input_method";

        readonly InputMethodManager inputMethodManager = new InputMethodManager();

        public object GetSystemService(string name) => name == InputMethodService ? inputMethodManager : null;
    }
}

namespace Android.App
{
    public partial class Activity
    {
        Window window;

        public Window Window => window ?? (window = new Window(this));
    }
}

namespace Android.Views
{
    public class Window
    {
        public Window(Context context)
        {
            DecorView = new View(context);
        }

        /// <summary>
        /// The top view of the window.
        /// </summary>
        public View DecorView { get; }
    }

    public partial class View
    {
        /// <summary>
        /// Identifies the window the view is attached to.
        /// </summary>
        public IBinder WindowToken { get; } = new Binder();
    }
}

namespace Android.OS
{
    public interface IBinder
    {
    }

    class Binder : IBinder
    {
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags
    {
        None = 0
    }

    public class InputMethodManager
    {
        /// <summary>
        /// How often the app hid the soft keyboard (for whoever drives the app).
        /// </summary>
        public int SoftInputHides { get; private set; }

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            SoftInputHides++;
            return true;
        }
    }
}
