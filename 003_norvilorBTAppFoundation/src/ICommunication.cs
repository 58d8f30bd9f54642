using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation
{
    /// <summary>
    /// Bluetooth link to lubricators for scanning, connecting and exchanging data. The methods
    /// return nothing or a bare Task, so results reach callers only through the events below.
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// This EventHandler is called when a valid broadcast from a lubricator is received
        /// </summary>
        event EventHandler<ScanData> LubricatorBroadcastReceived;

        /// <summary>
        /// EventHandler for notification of adapter status changes
        /// </summary>
        event EventHandler<AdapterInfo> AdapterStatusChanged;

        /// <summary>
        /// This EventHandler is called when the state of the connection to the lubricator changed
        /// </summary>
        event EventHandler<LubricatorConnectionState> LubricatorConnectionChanged;

        /// <summary>
        /// This EventHandler is called when incoming data from the lubricator is ready to be processed
        /// </summary>
        event EventHandler<LubricatorConnectionData> NewDataReceived;

        /// <summary>
        /// Raised when the connection times out.
        /// </summary>
        event EventHandler<bool> ConnectionTimeout;

        /// <summary>
        /// Enable or disable the Bluetooth adapter (true == enable)
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Start or stop the scanning mode (true == start)
        /// </summary>
        bool IsScanning { get; set; }

        /// <summary>
        /// Scan interval
        /// </summary>
        TimeSpan ScanInterval { get; set; }

        /// <summary>
        /// Start scanning for adapters in the vicinity
        /// </summary>
        void StartScanForLubricators();

        /// <summary>
        /// Stop scanning for adapter in the vicinity
        /// </summary>
        void StopScanForLubricators();

        /// <summary>
        /// Connect to a specific adapter
        /// </summary>
        /// <param name="id">ID of the adapter to connec to</param>
        Task ConnectToLubricator(string id);

        /// <summary>
        /// Disconnect from the currently connected adapter
        /// </summary>
        Task DisconnectLubricator();

        /// <summary>
        /// Convenience function to assemble readable information about the component's status
        /// </summary>
        /// <returns>A formatted string describing the current status</returns>
        string ToString();

        /// <summary>
        /// pinStatus names the PIN step (for example SendPin or SetPin) that the pin string belongs
        /// to.
        /// </summary>
        void SendPinData(PinStatus pinStatus, string pin);

        AdapterInfo CurrentAdapterInfo { get; }

        /// <summary>
        /// Returns void, so data read from the lubricator can reach callers only through an event
        /// such as NewDataReceived.
        /// </summary>
        void GetConnectionData();

        /// <summary>
        /// Unlike GetConnectionData, this returns a Task, so callers can await the transfer before
        /// moving on.
        /// </summary>
        Task SetData(LubricatorConnectionData connectionData);
    }
}
