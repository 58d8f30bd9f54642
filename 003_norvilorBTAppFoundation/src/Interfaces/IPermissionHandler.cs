/*
 * Checks and requests Bluetooth and location permissions, each named by a PermissionRequestCodes
 * value. HasPermission answers at once, while CheckPermission returns nothing.
 */
namespace norvilor.BTApp.Foundation.Interfaces
{
    public enum PermissionRequestCodes
    {
        BlutoothRequest,
        LocationRequest
    }

    public interface IPermissionHandler
    {
        bool HasPermission(PermissionRequestCodes code);

        void CheckPermission(PermissionRequestCodes code);
    }
}
