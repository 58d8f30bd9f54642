/*
 * Simulates the Bluetooth adapter behind ICommunication with fake lubricators that are loaded from
 * and saved to local storage. One shared instance holds the list. Scanning ties each lubricator's
 * broadcast flag to a simulation timer, and the timer's broadcasts are raised again as
 * LubricatorBroadcastReceived. Connecting records one current target in lubricatorToConnect, and
 * every later connection call (disconnect, PIN, reading and writing data) acts on that target, so
 * ConnectToLubricator must come first. A 20 s single-shot timer guards each connect attempt and
 * allows one delayed retry.
 */
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation {
  public class FakeAdapter : ICommunication {

    private static readonly object singletonLock = new object();
    private static FakeAdapter fakeAdapter;
    /// <summary>
    /// Replaced on every connect attempt; only the newest timer keeps the Elapsed handler.
    /// </summary>
    private Timer connectingTimeout;

    /// <summary>
    /// Creates the instance lazily on first read under singletonLock, so concurrent first reads
    /// still share one object; its constructor loads the stored fake lubricators.
    /// </summary>
    public static FakeAdapter Instance {
      get {
        lock (singletonLock) {
          if (fakeAdapter == null) {
            fakeAdapter = new FakeAdapter();
          }
          return fakeAdapter;
        }
      }
    }

    /// <summary>
    /// Static lock around list changes and storage writes. C# locks are re-entrant, so SendPinData
    /// can hold it while UpdateFakeLubricator takes it again on the same thread.
    /// </summary>
    private static readonly object ListLock = new object();

    public ObservableCollection<FakeLubricator> FakeLubricators { get; private set; }

    public TimeSpan ScanInterval { get; set; } = TimeSpan.FromMilliseconds(500);

    private FakeAdapter() {
      FakeLubricators = new ObservableCollection<FakeLubricator>();
      FetchLubricator();
    }


    public void ClearFakeLubricator() {
      FakeLubricators.Clear();
    }

    public bool IsEnabled { get; set; }

    public bool IsScanning { get; set; }

    /// <summary>
    /// Reports state Ok on every read, as a new object each time.
    /// </summary>
    public AdapterInfo CurrentAdapterInfo {
      get {
        return new AdapterInfo() {
          State = AdapterInfo.AdapterState.Ok,
          Message = ""
        };
      }
    }

    public event EventHandler<ScanData> LubricatorBroadcastReceived;
    public event EventHandler<AdapterInfo> AdapterStatusChanged;

    public event EventHandler<LubricatorConnectionState> LubricatorConnectionChanged;
    public event EventHandler<bool> ConnectionTimeout;
    public event EventHandler<LubricatorConnectionData> NewDataReceived;

    /// <summary>
    /// The current connection target, set by ConnectToLubricator and used by every later connection
    /// call, which all need it to be set.
    /// </summary>
    FakeLubricator lubricatorToConnect;

    /// <summary>
    /// First throws InvalidOperationException before any task starts if no lubricator has the id. A
    /// call while the target is already Connecting skips the state change and the timer, and only
    /// awaits ConnectTo again.
    /// </summary>
    public Task ConnectToLubricator(String id) {
      lubricatorToConnect = FakeLubricators.First(l => l.Id == id);

      return Task.Run(async () => {
        if (lubricatorToConnect != null) {
          if (lubricatorToConnect.ConnectionState != LubricatorConnectionState.Connecting) {
            // Allows exactly one automatic retry when the timeout fires; ConnectAgain and the retry
            // reset it to false.
            canConnectAgain = true;

            lubricatorToConnect.ConnectionState = LubricatorConnectionState.Connecting;

            LubricatorConnectionChanged?.Invoke(lubricatorToConnect, lubricatorToConnect.ConnectionState);

            // Removing before adding keeps a single subscription when the same lubricator is
            // connected more than once.
            lubricatorToConnect.ConnectionChanged -= Lubricator_FakeConnectionStateChanged;
            lubricatorToConnect.ConnectionChanged += Lubricator_FakeConnectionStateChanged;

            StartTimeoutMonitoring();
          }
          await lubricatorToConnect.ConnectTo();
        }
      });
    }

    /// <summary>
    /// Runs on a timer thread once 20 s pass with the target still Connecting. Listeners hear true,
    /// then ConnectAgain decides from the retry flag what follows.
    /// </summary>
    private void ConnectionTimeout_Elapsed(object sender, ElapsedEventArgs e) {
      ConnectionTimeout?.Invoke(this, true);
      ConnectAgain(lubricatorToConnect, canConnectAgain);
    }

    private void StartTimeoutMonitoring() {
      // Listeners get false at the start of each attempt and true from ConnectionTimeout_Elapsed.
      ConnectionTimeout?.Invoke(this, false);
      // The timer of an attempt still under way, such as one to another lubricator, is stopped.
      StopTimeoutMonitoring();
      this.connectingTimeout = new Timer();
      this.connectingTimeout.Interval = 20000;
      this.connectingTimeout.Elapsed += ConnectionTimeout_Elapsed;
      // With AutoReset false, Elapsed fires a single time per attempt.
      this.connectingTimeout.AutoReset = false;
      this.connectingTimeout.Start();
    }

    /// <summary>
    /// Unhooks, stops and releases the current timer; the field keeps the disposed object until the
    /// next attempt replaces it.
    /// </summary>
    private void StopTimeoutMonitoring() {
      if (this.connectingTimeout != null) {
        this.connectingTimeout.Elapsed -= ConnectionTimeout_Elapsed;
        this.connectingTimeout.Stop();
        this.connectingTimeout.Close();
        this.connectingTimeout.Dispose();
      }
    }

    private void Lubricator_FakeConnectionStateChanged(object sender, LubricatorConnectionState e) {
      // A lubricator connected before the current target only loses this handler.
      if (sender != lubricatorToConnect) {
        ((FakeLubricator)sender).ConnectionChanged -= Lubricator_FakeConnectionStateChanged;
        return;
      }
      // Any state other than Connecting ends the timeout watch for this attempt.
      if (e != LubricatorConnectionState.Connecting) {
        StopTimeoutMonitoring();
      } else if (e == default(LubricatorConnectionState)) {
        lubricatorToConnect.ConnectionChanged -= Lubricator_FakeConnectionStateChanged;
      }
      // The sender is the current connection target, whose state the event carries.
      lubricatorToConnect.ConnectionState = e;
      LubricatorConnectionChanged?.Invoke(lubricatorToConnect, e);
    }

    private bool canConnectAgain = false;

    /// <summary>
    /// With canConnect set, this waits 10 s, reports NotConnected through DisconnectLubricator and
    /// connects again, which starts a fresh 20 s timer. If that timer runs out with the flag
    /// cleared, the target is reported NotConnected about 50 s (20 + 10 + 20) after the first
    /// attempt began. Without the flag, the timer is stopped and NotConnected is reported at once.
    /// </summary>
    private void ConnectAgain(Lubricator lubricator, bool canConnect) {
      if (canConnect) {
        Task.Run(async () => {
          await Task.Delay(TimeSpan.FromSeconds(10));
          await DisconnectLubricator();
          await ConnectToLubricator(lubricator.Id);
          // The connect armed the flag again, as for a request of the user's.
          canConnectAgain = false;
        });
      } else {
        StopTimeoutMonitoring();
        lubricatorToConnect.ConnectionState = LubricatorConnectionState.NotConnected;
        LubricatorConnectionChanged?.Invoke(lubricatorToConnect, lubricatorToConnect.ConnectionState);
      }
      canConnectAgain = false;
    }

    /// <summary>
    /// Only changes the reported state of the current target and stops its timer; no call is made
    /// on the fake lubricator itself.
    /// </summary>
    public Task DisconnectLubricator() {
      return Task.Run(() => {
        StopTimeoutMonitoring();
        lubricatorToConnect.ConnectionState = LubricatorConnectionState.NotConnected;
        LubricatorConnectionChanged?.Invoke(lubricatorToConnect, lubricatorToConnect.ConnectionState);
      });
    }

    /// <summary>
    /// Does nothing while a scan runs, so handlers are attached at most once per scan.
    /// </summary>
    public void StartScanForLubricators() {
      if (!this.IsScanning) {
        IsScanning = true;

        foreach (FakeLubricator item in FakeLubricators) {
          item.BroadcastChanged -= Lubricator_BroadcastChanged;
          item.BroadcastChanged += Lubricator_BroadcastChanged;

          // The flag is assigned its own value through its setter; with the handler attached just
          // above, an enabled lubricator starts its simulation timer there.
          item.IsBroadcastEnabled = item.IsBroadcastEnabled;
        }
      }
    }

    /// <summary>
    /// Timers are only started or stopped while scanning, but the changed flag is saved in any
    /// case, so a lubricator toggled outside a scan keeps its setting.
    /// </summary>
    private void Lubricator_BroadcastChanged(object sender, bool e) {
      FakeLubricator lubricator = sender as FakeLubricator;

      if (this.IsScanning) {
        if (e) {
          lubricator.FakeBroadcastTriggered -= Lubricator_FakeBroadcastTriggered;
          lubricator.FakeBroadcastTriggered += Lubricator_FakeBroadcastTriggered;
          lubricator.StartSimulationTimer();
        } else {
          lubricator.FakeBroadcastTriggered -= Lubricator_FakeBroadcastTriggered;
          lubricator.StopSimulationTimer();
        }
      }

      Models.DataAccess.FakeLubricatorAccess.Shared.InsertOrReplace(lubricator);
    }

    /// <summary>
    /// The lubricator must already be in the list, since IndexOf gives -1 otherwise and the indexer
    /// throws. Writing it back at its own index raises the collection's Replace notification, then
    /// the record is saved.
    /// </summary>
    public void UpdateFakeLubricator(FakeLubricator lubricator) {
      lock (ListLock) {
        var index = FakeLubricators.IndexOf(lubricator);
        FakeLubricators[index] = lubricator;
        Models.DataAccess.FakeLubricatorAccess.Shared.InsertOrReplace(lubricator);
      }
    }

    /// <summary>
    /// Removes the lubricator, deletes its stored record and disposes it; like
    /// UpdateFakeLubricator, it needs the lubricator to be in the list.
    /// </summary>
    public void RemoveFakeLubricator(FakeLubricator lubricator) {
      lock (ListLock) {
        var index = FakeLubricators.IndexOf(lubricator);
        FakeLubricators.RemoveAt(index);
        Models.DataAccess.FakeLubricatorAccess.Shared.Delete(lubricator);

        lubricator.Dispose();
      }
    }

    /// <summary>
    /// Builds a random fake lubricator and adds it to the list. It is saved once as a fake and
    /// once, as a clone with its own UId, in the lubricator store. Any exception is logged and null
    /// is returned.
    /// </summary>
    public FakeLubricator GenerateNewFakeLubricator(bool withPin, bool withUnlinked) {
      lock (ListLock) {
        try {
          FakeLubricator fakeLubricator = new FakeLubricator();

          // Takes the area of the user held by UserDataAccess.
          fakeLubricator.CustomerAreaId = Models.DataAccess.UserDataAccess.GetUser.UserModel.AreaId;
          // Subscribed before the broadcast flag is set, so a scan under way starts its timer.
          fakeLubricator.BroadcastChanged += Lubricator_BroadcastChanged;

          // With unlinked allowed, a 15 passed to the random helper decides if the lubricator has
          // no id and comes from ZALVEVEL data.
          if (withUnlinked && Randomization.GenerateRandomBoolean(15)) {
            fakeLubricator.Id = null;
            fakeLubricator.BroadcastData = new LubricatorBroadcastData() {
              LubricatorId = null
            };
            fakeLubricator.ConnectionData.Plant = $"Unlinked Plant";
            fakeLubricator.ConnectionData.Area = $"Unlinked Area";
            fakeLubricator.ConnectionData.Point = $"Unlinked Point";
            fakeLubricator.Source = Lubricator.DataSource.ZALVEVEL;
            fakeLubricator.ZalvevelAppId = Randomization.GenerateRandomInt(10000, 99999);
            fakeLubricator.ZalvevelUpdatedAt = DateTime.Now;
          } else {
            if (withPin) {
              // A four-digit PIN padded with zeros on the left: 7 becomes 0007.
              fakeLubricator.Pin = Randomization.GenerateRandomInt(1, 9999).ToString().PadLeft(4, '0');
            }
            fakeLubricator.Source = Lubricator.DataSource.Broadcast;
            fakeLubricator.IsBroadcastEnabled = true;
          }

          FakeLubricators.Add(fakeLubricator);
          Models.DataAccess.FakeLubricatorAccess.Shared.InsertOrReplace(fakeLubricator);
          Models.LubricatorAccess.Shared.InsertOrReplace(Lubricator.Clone(fakeLubricator));
          // An unlinked lubricator has no Id, so its message carries no id.
          Logging.Instance.Log($"Fake Lubricator {fakeLubricator.Id} created!", NLog.LogLevel.Info);
          return fakeLubricator;
        } catch (Exception e) {
          Logging.Instance.LogException(e);
          return null;
        }
      }
    }

    /// <summary>
    /// IsScanning is cleared first, so a flag change arriving during the loop no longer starts a
    /// timer. Every lubricator loses both handlers and its timer, and a later
    /// StartScanForLubricators attaches them again. Errors are logged, not thrown.
    /// </summary>
    public void StopScanForLubricators() {
      try {
        IsScanning = false;
        lock (ListLock) {
          foreach (FakeLubricator item in FakeLubricators) {
            item.BroadcastChanged -= Lubricator_BroadcastChanged;
            item.FakeBroadcastTriggered -= Lubricator_FakeBroadcastTriggered;
            item.StopSimulationTimer();
          }
        }
      } catch (Exception e) {
        Logging.Instance.LogException(e);
      }
    }

    /// <summary>
    /// Replaces the list with the stored fake lubricators and attaches the broadcast handler to
    /// each, so their flag changes are saved even before a scan.
    /// </summary>
    public void FetchLubricator() {
      if (FakeLubricators.Count() > 0) {
        ClearFakeLubricator();
      }

      IEnumerable<FakeLubricator> lubricatorList = Models.DataAccess.FakeLubricatorAccess.Shared.GetAll();
      if (lubricatorList != null) {
        foreach (FakeLubricator lubricator in lubricatorList) {
          FakeLubricators.Add(lubricator);
          lubricator.BroadcastChanged -= Lubricator_BroadcastChanged;
          lubricator.BroadcastChanged += Lubricator_BroadcastChanged;
        }
      }
    }

    public override string ToString() {
      return "FakeAdapter";
    }

    /// <summary>
    /// Raises the lubricator's simulated broadcast again with the adapter as sender.
    /// </summary>
    private void Lubricator_FakeBroadcastTriggered(object sender, ScanData e) {
      LubricatorBroadcastReceived?.Invoke(this, e);
    }

    /// <summary>
    /// Stores the PIN on the current target and saves it.
    /// </summary>
    public void SendPinData(PinStatus pinStatus, string pin) {
      lock (ListLock) {
        lubricatorToConnect.Pin = pin;
        UpdateFakeLubricator(lubricatorToConnect);
      }
    }

    /// <summary>
    /// Returns at once. After a random pause of 500 to 2000 ms, the target's stored connection data
    /// arrives through FakeDataReceived as NewDataReceived.
    /// </summary>
    public void GetConnectionData() {
      Task.Run(async () => {
        await Task.Delay(Randomization.GenerateRandomInt(500, 2000));
        FakeDataReceived(lubricatorToConnect.ConnectionData);
      });
    }

    /// <summary>
    /// Copies the written values into the broadcast data as well, so BroadcastData matches what was
    /// written, then saves the target.
    /// </summary>
    public Task SetData(LubricatorConnectionData connectionData) {
      return Task.Run(() => {
        SetFakeLubricatorData(connectionData);
        SetBroadCastData(connectionData);

        lubricatorToConnect.ConnectionData = connectionData;
        UpdateFakeLubricator(lubricatorToConnect);
      });
    }

    private void SetBroadCastData(LubricatorConnectionData connectionData) {
      lubricatorToConnect.BroadcastData.CanisterSize = connectionData.LcSize;
      lubricatorToConnect.BroadcastData.RunTimeBase = connectionData.RuntimeBase;
      lubricatorToConnect.BroadcastData.RunTimeValue = connectionData.RuntimeValue;
      lubricatorToConnect.BroadcastData.Drive = connectionData.LubricationSystem;
      // Convert.ToInt16 throws OverflowException for a volume outside the Int16 range.
      lubricatorToConnect.BroadcastData.LcLevel = Convert.ToInt16(connectionData.RemainingVolume);
      lubricatorToConnect.BroadcastData.Status = connectionData.DeviceState.Value;
      lubricatorToConnect.BroadcastData.Rssi = connectionData.ReceptionValueLubricator;
    }

    private void SetFakeLubricatorData(LubricatorConnectionData connectionData) {
      lubricatorToConnect.ConnectionData = connectionData;
    }

    /// <summary>
    /// Saves only when plant, area or point differ from the stored values; listeners get the data
    /// either way.
    /// </summary>
    private void FakeDataReceived(LubricatorConnectionData e) {
      if (lubricatorToConnect.Area != e.Area || lubricatorToConnect.Point != e.Point || lubricatorToConnect.Plant != e.Plant) {
        lubricatorToConnect.ConnectionData = e;
        UpdateFakeLubricator(lubricatorToConnect);
      }

      NewDataReceived?.Invoke(lubricatorToConnect, e);
    }
  }
}
