using Android;
using Android.Content.PM;
using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.PermissionHandler))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// Checks and requests permissions through the activity. Bluetooth itself is granted at
    /// install; at run time Android asks only for the location, without which a Bluetooth LE scan
    /// finds nothing.
    /// </summary>
    public class PermissionHandler : IPermissionHandler
    {
        public bool HasPermission(PermissionRequestCodes code) =>
            MainActivity.Instance.CheckSelfPermission(Manifest.Permission.AccessFineLocation) == Permission.Granted;

        public void CheckPermission(PermissionRequestCodes code)
        {
            if (!HasPermission(code))
            {
                MainActivity.Instance.RequestPermissions(new[] { Manifest.Permission.AccessFineLocation }, (int)code);
            }
        }
    }
}
