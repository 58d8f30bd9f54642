/*
 * Platform abstraction for Bluetooth: callers start and stop scans and connect, send to and
 * disconnect a device, while scan results, adapter status, connection state, incoming data and
 * RSSI readings arrive as events.
 */
using System;
using System.Threading.Tasks;

using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Support;

namespace norvilor.BTApp.Foundation
{
	public interface IBluetoothNative
	{
		event EventHandler<ScanData> OnScanCallback;
		event EventHandler<AdapterInfo> BluetoothStatusChanged;
		event EventHandler<LubricatorConnectionState> ConnectionChanged;
		event EventHandler<LubricatorConnectionData> DataReceived;
		event EventHandler<sbyte> RssiRead;
		AdapterInfo CurrentAdapterInfo { get; }
		void StartScan ();
		void StopScan ();
		Task ConnectToLubricator (string id);
		Task DisconnectLubricator ();
		Task SendAsync (BTData data);
	}
}
