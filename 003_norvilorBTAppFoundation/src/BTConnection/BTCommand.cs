/*
 * One-byte command codes for the Bluetooth exchange with a lubricator: data get, send and set,
 * identify, PIN, update steps, on and off, purge and error clearing.
 */
namespace norvilor.BTApp.Foundation.BTConnection
{
    public enum BTCommand : byte
    {
        None = 0,
        GetData = 1,
        SendData = 2,
        SetData = 3,
        Identify = 4,
        Pin = 5,
        UpdateStart = 8,
        UpdateReady = 9,
        UpdateTransmit = 10,
        UpdateEnd = 11,
        On = 12,
        Off = 13,
        Purge = 14,
        ClearError = 15,
        PurgeCancel = 16,
        /// <summary>
        /// The negative and positive acknowledgements sit at the top of the byte range, at 254 and
        /// 255.
        /// </summary>
        Negativ_acknowledge = 254,
        Ack = 255
    }
}
