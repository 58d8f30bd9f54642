/*
 * Routes events from one selected BLE communication adapter into the local lubricator store and
 * out to the app through its own events. SwitchComAdapterTo detaches the previous adapter, enables
 * the new one and wires its events to the private handlers. Each handler either stores what
 * arrived through LubricatorAccess.Shared or re-raises it. A single shared instance is created
 * lazily under a lock. ComAdapter must be set before GetConnectionData is called.
 */
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Linq;
using Xamarin.Essentials;

namespace norvilor.BTApp.Foundation
{
  /// <summary>
  /// Coordinating class for BLE-Adapter
  /// </summary>
  public class CommunicationManager
  {
    private static readonly object singletonLock = new object();
    private static CommunicationManager _instance = null;

    public event EventHandler<Lubricator> NewLubricatorDiscovered;

    public event EventHandler<LubricatorBroadcastData> LubricatorBroadcastReceived;

    public event EventHandler<ICommunication> ComAdapterChanged;

    public event EventHandler<AdapterInfo> AdapterStatusChanged;

    public event EventHandler<LubricatorConnectionState> ConnectionChanged;

    public event EventHandler<bool> ConnectionTimeout;

    public ICommunication ComAdapter { get; set; }

    public static CommunicationManager Instance
    {
      get
      {
        lock (singletonLock)
        {
          if (_instance == null)
          {
            _instance = new CommunicationManager();
          }

          return _instance;
        }
      }
    }

    private CommunicationManager()
    {
    }

    /// <summary>
    /// comAdapter must not be null, because both branches call its ToString. Passing the current
    /// adapter again stops its scan and disables it before it is re-enabled.
    /// </summary>
    public void SwitchComAdapterTo(ICommunication comAdapter)
    {
      string log = "";
      if (ComAdapter != null)
      {
        // disable and unsubscribe previous ComAdapter
        log = "Communication Adapter switched from " + ComAdapter.ToString() + " to " + comAdapter.ToString();
        ComAdapter.StopScanForLubricators();
        ComAdapter.IsEnabled = false;
        ComAdapter.NewDataReceived -= ComAdapter_NewDataReceived;
        ComAdapter.LubricatorBroadcastReceived -= LubricatorDiscoveredHandler;
        ComAdapter.AdapterStatusChanged -= ComAdapter_AdapterStatusChanged;
        ComAdapter.LubricatorConnectionChanged -= Lubricator_ConnectionChanged;
        ComAdapter.ConnectionTimeout -= ComAdapter_ConnectionTimeout;
      }
      else
      {
        log = "First selection of communication Adapter is " + comAdapter.ToString();
      }

      // assign new ComAdapter
      ComAdapter = comAdapter;

      // enable and subscribe new ComAdapter
      ComAdapter.IsEnabled = true;
      // Removing each handler before adding it keeps a single subscription per event, even if this
      // adapter already had the handlers attached.
      ComAdapter.NewDataReceived -= ComAdapter_NewDataReceived;
      ComAdapter.NewDataReceived += ComAdapter_NewDataReceived;
      ComAdapter.LubricatorBroadcastReceived -= LubricatorDiscoveredHandler;
      ComAdapter.LubricatorBroadcastReceived += LubricatorDiscoveredHandler;
      ComAdapter.AdapterStatusChanged -= ComAdapter_AdapterStatusChanged;
      ComAdapter.AdapterStatusChanged += ComAdapter_AdapterStatusChanged;
      ComAdapter.LubricatorConnectionChanged -= Lubricator_ConnectionChanged;
      ComAdapter.LubricatorConnectionChanged += Lubricator_ConnectionChanged;
      ComAdapter.ConnectionTimeout -= ComAdapter_ConnectionTimeout;
      ComAdapter.ConnectionTimeout += ComAdapter_ConnectionTimeout;

      Logging.Instance.Log(log);
      ComAdapterChanged?.Invoke(this, ComAdapter);
    }

    /// <summary>
    /// The adapter regains control at the first await. The handler then waits for a
    /// LubricatorChanged event or the token from GetTimeoutSecondsToken(1), and the outcome is
    /// discarded.
    /// </summary>
    private async void ComAdapter_NewDataReceived(object sender, LubricatorConnectionData e)
    {
      var multiTask = new MultiSignalTask();

      LubricatorAccess.Shared.InsertOrReplace(e);

      await multiTask.WaitForEventAsync<Models.DataAccess.LubricatorChangedEventArgs>(
          (handler) => LubricatorAccess.Shared.LubricatorChanged += handler,
          (handler) => LubricatorAccess.Shared.LubricatorChanged -= handler,
          null,
          multiTask.GetTimeoutSecondsToken(1));
    }

    private void ComAdapter_ConnectionTimeout(object sender, bool e) => ConnectionTimeout?.Invoke(this, e);

    /// <summary>
    /// sender is cast to Lubricator. A failed cast or store update is only logged, and
    /// ConnectionChanged is then not raised. On Connected, connection data is requested before the
    /// state is stored and the event fires with the lubricator as sender.
    /// </summary>
    private void Lubricator_ConnectionChanged(object sender, LubricatorConnectionState e)
    {
      try
      {
        var lubricator = (Lubricator)sender;
        if (e == LubricatorConnectionState.Connected)
        {
          Logging.Instance.Log("Lubricator " + lubricator.Id + " is connected!");

          GetConnectionData();
        }
        else if (e == LubricatorConnectionState.NotConnected)
        {
          Logging.Instance.Log("Lubricator " + lubricator.Id + " is now disconnected!");
        }
        else if (e == LubricatorConnectionState.Connecting)
        {
          Logging.Instance.Log("Lubricator " + lubricator.Id + " is now connecting!");
        }

        LubricatorAccess.Shared.UpdateConnectionState(lubricator, e);
        ConnectionChanged?.Invoke(lubricator, e);
      }
      catch (Exception ex)
      {
        Logging.Instance.LogException(ex);
      }
    }

    public void GetConnectionData() => ComAdapter.GetConnectionData();

    private void ComAdapter_AdapterStatusChanged(object sender, AdapterInfo e) => AdapterStatusChanged?.Invoke(this, e);

    /// <summary>
    /// Broadcasts from other devices are dropped. A known Id refreshes both the stored record and
    /// the in-memory BroadcastData, then raises LubricatorBroadcastReceived with the lubricator as
    /// sender. An unknown Id creates a new broadcast-sourced record with a fresh GUID UId and
    /// raises NewLubricatorDiscovered with the manager as sender.
    /// </summary>
    private void LubricatorDiscoveredHandler(object sender, ScanData result)
    {
      try
      {
        LubricatorBroadcastData advertismentData = Advertisment.GetBroadcastData(result.data);
        // Advertisements of other devices decode to null.
        if (advertismentData == null)
          return;

        Lubricator lubricatorLocalDB = LubricatorAccess.Shared.Get(advertismentData.LubricatorId);
        if (lubricatorLocalDB != null)
        {
          LubricatorAccess.Shared.InsertOrReplace(advertismentData, result.BleDevice);

          lubricatorLocalDB.BroadcastData = advertismentData;

          LubricatorBroadcastReceived?.Invoke(lubricatorLocalDB, advertismentData);
        }
        else
        {
          lubricatorLocalDB = new Lubricator
          {
            UId = Guid.NewGuid().ToString(),
            Id = advertismentData.LubricatorId,
            BroadcastData = advertismentData,
            Source = Lubricator.DataSource.Broadcast,
            InConflict = false,
            NativeBleDevice = result.BleDevice,
            IsLatest = true,
            TimeReceivedUtc = DateTime.UtcNow
          };

          LubricatorAccess.Shared.InsertOrReplace(lubricatorLocalDB);

          NewLubricatorDiscovered?.Invoke(this, lubricatorLocalDB);
        }
      }
      catch (Exception ex)
      {
        Logging.Instance.LogException(ex);
      }
    }
  }
}
