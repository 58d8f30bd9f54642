/*
 * States a synchronization service can be in: idle, running or suspended.
 */
namespace norvilor.BTApp.Foundation.ApiConnection
{
    public enum SynchronizationServiceState
    {
        Idle,
        Running,
        Suspended
    }
}
