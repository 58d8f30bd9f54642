using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.PermissionHandler))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// Every permission counts as granted, so there is nothing to request.
    /// </summary>
    public class PermissionHandler : IPermissionHandler
    {
        public bool HasPermission(PermissionRequestCodes code) => true;

        public void CheckPermission(PermissionRequestCodes code)
        {
        }
    }
}
