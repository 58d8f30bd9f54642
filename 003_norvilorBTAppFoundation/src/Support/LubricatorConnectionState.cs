/*
 * Connection states of a lubricator, from not connected through connecting to connected, as
 * carried by ICommunication.LubricatorConnectionChanged.
 */
namespace norvilor.BTApp.Foundation.Support
{
    public enum LubricatorConnectionState
    {
        NotConnected,
        Connecting,
        Connected
    }
}
