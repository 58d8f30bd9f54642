// Stand-in for Android's run-time permissions: the activity checks and requests a permission, and
// the user of this phone allows every request. Granted permissions stay granted for the process,
// as for an installed app.
using System.Collections.Generic;
using Android.Content.PM;

namespace Android.App
{
    public partial class Activity
    {
        static readonly HashSet<string> granted = new HashSet<string>();

        /// <summary>
        /// Every permission the app has asked the user for, oldest first (for whoever drives the
        /// app).
        /// </summary>
        public static List<string> RequestedPermissions { get; } = new List<string>();

        public Permission CheckSelfPermission(string permission)
        {
            lock (granted)
            {
                return granted.Contains(permission) ? Permission.Granted : Permission.Denied;
            }
        }

        /// <summary>
        /// Asks the user, who allows them.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            lock (granted)
            {
                RequestedPermissions.AddRange(permissions);
                granted.UnionWith(permissions);
            }
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}
