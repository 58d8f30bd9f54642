/*
 * Requests Bluetooth asynchronously and returns a bool result to the caller.
 */
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface IBluetoothPermissionService
    {
        Task<bool> RequestBluetooth();
    }
}
