/*
 * Simulates a lubricator without hardware. The constructor draws random broadcast and connection
 * data. A repeating timer then re-encodes the broadcast with a drifting signal strength and raises
 * FakeBroadcastTriggered. ConnectTo and Disconnect change ConnectionState after a simulated delay,
 * and every fifth connection attempt fails. A successful connection also arms a one-shot timer
 * that later disconnects and raises ConnectionChanged. Callers start and stop broadcasting with
 * StartSimulationTimer and StopSimulationTimer, timer events arrive on thread-pool threads, and
 * Dispose disconnects and releases the timers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;

namespace norvilor.BTApp.Foundation.Models
{
    [LuceneIndexConfigRef(LuceneIndexConfigId.Default)]
    public class FakeLubricator : Lubricator, IDisposable
    {
        /// <summary>
        /// Raised on each simulation tick with the shared ScanData, whose data holds the freshly
        /// encoded broadcast; the next tick overwrites that same instance.
        /// </summary>
        public event EventHandler<ScanData> FakeBroadcastTriggered;
        /// <summary>
        /// Raised after every ConnectTo attempt, successful or not, and when the connection timer
        /// expires; a failed attempt reports the previous state unchanged.
        /// </summary>
        public event EventHandler<LubricatorConnectionState> ConnectionChanged;
        /// <summary>
        /// Raised on every assignment of IsBroadcastEnabled, even when the value does not change.
        /// </summary>
        public event EventHandler<bool> BroadcastChanged;

        /// <summary>
        /// Drive reported in broadcasts while Pin is set; GenerateRandomBroadcast fixes it to
        /// ULTRA.
        /// </summary>
        private LubricatorType LubricatorType { get; set; }
        private bool isBroadcastEnabled;
        /// <summary>
        /// Pool of names from which GenerateRandomConnectionData draws ConnectionData.Lubricant.
        /// </summary>
        private static string[] lubricants = { "obsarex Bio oil, high viscosity SO69", "obsarex Bio oil, low viscosity SO64", "obsarex Extreme pressure grease SF02", "obsarex Food grade grease H1 SF10", "obsarex Food grade oil H1 SO70", "obsarex High performance grease SF04", "obsarex High performance oil SO14", "obsarex High speed grease SF08", "obsarex High temp. / Extreme pressure grease SF05", "obsarex High temp. grease SF03", "obsarex Liquid grease SF06", "obsarex Multipurpose bio grease SF09", "obsarex Multipurpose grease SF01", "obsarex Multipurpose oil SO32", "1233 ALMATEK® GENERAL PURPOSE LUBRICANT", "1250 ALMASOL® HIGH TEMPERATURE LUBRICANT", "1251 ALMASOL® HIGH TEMPERATURE LUBRICANT", "1274 ALMAPLEX® INDUSTRIAL LUBRICANT", "1275 ALMAPLEX® INDUSTRIAL LUBRICANT", "1282 MONOLEC® EXTEND EM GREASE", "1299 ALMAPLEX® ULTRA-SYN LUBRICANT", "1602 DUOLEC® VARI-PURPOSE GEAR LUBRICANT", "274 Moly EP Synthetic Plus Gre", "3195 - Graisse GM 3", "3751 ALMAGARD® VARI-PURPOSE LUBRICANT", "3752 ALMAGARD® VARI-PURPOSE LUBRICANT", "3790 Fett", "4024 H1 QUINPLEX FOOD MACHINERY LUBRICANT", "4024 H1 QUINPLEX® FOOD MACHINERY LUBRICANT", "4025 H1 QUINPLEX® FOOD MACHINERY LUBRICANT", "4040 H1 QUINPLEX® WHITE OIL", "4058 H1 QUINPLEX® PENETRATING OIL & LUBRICANT", "4072 H1 QUINCAL™ SYN FG GREASE", "451 WIRELIFE® ALMASOL® COATING GREASE", "4622 MONOLEC® MULTIPLEX LUBRICANT", "4701 MONOLEC® INDUSTRIAL LUBRICANT", "601 Ketten-Innenlager-Schmierung", "601(E) Ketten-Innenlager-Schmierung", "610 HT Synthetische Schmierflüssigkeit", "615 Hochtemperaturfett", "615 HTG 1", "615 HTG 1", "615 HTG 2", "615(E) HTG 2 460", "622 White Grease", "622 White Grease", "625 CXF", "630 SXCF", "6301 MONOLEC® ROCK DRILL LUBRICANT", "635 SXC", "715 Spraflex", "924504.4619 (graisse)", "Abag Spezialfett PBC-TB-492", "ACCU-LUBE LB-5500", "Acer 320", "ADDINOL Addilith EP 0", "ADDINOL Chain Lube XHT 250", "ADDINOL Eco Grease PD 2-400", "ADDINOL Hightemp EK 2", "ADDINOL Multiplex FD 2", "ADDINOL Schmieröl D 120", "AeroShell Fluid 12", "AeroShell Grease 33", "AeroShell Grease 5", "AeroShell Grease 6", "AFA GREASE", "AFB-LF GREASE", "AFC GREASE", "AFE-CA GREASE", "AFJ GREASE", "Agip GR MU EP 2", "Agip GR SM", "Agip Longtime Grease 2", "Agip metalcut 20 TAE", "AGRIFARM HITEC 2", "Akras", "AKRON XMo", "AL BL", "Albida EMS 2", "Albida EP 2", "Albida EP 2 (USA)", "Albida PPS 2", "Alcudia 461 M 5", "Alimak Cog Grease", "ALIMALU", "Allround Lubricant AL-F", "Alphasyn GS 460", "ALTEMP Q NB 50", "ALTIS EM 2", "ALTIS MV 2", "ALTIS SH 2", "Alvania (Grease) RL 2", "Alvania GL 00", "Alvania RL 3", "Alvania WR 2", "AMBLYGON TA 15/2", "AMBLYGON TA 30/2", "AMMANN POWER LUBRICANT 1", "AMMANN POWER LUBRICANT 2", "AMMANN POWER LUBRICANT 3" };

        /// <summary>
        /// Repeating timer that drives SimulationTimer_Elapsed; created in the constructor but not
        /// started until StartSimulationTimer.
        /// </summary>
        private Timer simulationTimer;
        /// <summary>
        /// One-shot timer armed on each successful connection; it stays null until the first
        /// success and is replaced on every later one.
        /// </summary>
        private Timer maxConnectionTime;

        /// <summary>
        /// When null, each broadcast reports Drive as the raw value 15 instead of LubricatorType.
        /// </summary>
        public object Pin { get; set; }

        /// <summary>
        /// Bounds in milliseconds for the simulation timer interval, which is picked once in the
        /// constructor, so each instance ticks at a fixed rate.
        /// </summary>
        public int MinimumBroadcastInterval => 6000;
        public int MaximumBroadcastInterval => 9000;

        /// <summary>
        /// Post-incremented by each ConnectTo call. Starting at 1, attempts 1 to 4 succeed and
        /// attempt 5 fails (5 % 5 == 0), and the pattern repeats every five calls.
        /// </summary>
        int simulateConnectionFailCount = 1;
        /// <summary>
        /// Single ScanData reused for every broadcast; only data is rewritten per tick, while
        /// BleDevice is set once in the constructor.
        /// </summary>
        ScanData scanDataFake = new ScanData();
        /// <summary>
        /// Every run time the fake may advertise, as (value, unit) pairs whose value stays below
        /// 64; one day count can yield several pairs. For example, 14 gives (14, DAYS) and (2,
        /// WEEKS), 210 gives (30, WEEKS) and (7, MONTHS), and 90 gives only (3, MONTHS).
        /// </summary>
        static (int value, RunTimeBaseUnit unit)[] validRunTimes = new[] { 30, 90, 180, 360, 60, 120, 150, 210, 240, 270, 300, 330, 7, 14, 21, 28, 35, 42, 49, 56, 63, 70, 77, 84, 91, 98, 105, 112, 119, 126, 133, 140, 147, 154, 161 }.SelectMany(value =>
        {
            return EnumerateSetPeriod(value);

            static IEnumerable<(int value, RunTimeBaseUnit unit)> EnumerateSetPeriod(int value)
            {
                // 64 is the highest value you can encode with the 6 available bits
                if (value < 64)
                {
                    // This supports Weeks and days
                    yield return (value, RunTimeBaseUnit.DAYS); // These are days
                }

                // Only whole weeks qualify: 161 becomes 23 weeks, while 90, which is not divisible
                // by 7, yields no week form.
                if (value % 7 == 0)
                {
                    var localValue = value / 7;
                    if (localValue < 64)
                    {
                        yield return (localValue, RunTimeBaseUnit.WEEKS); // These are Weeks
                    }
                }

                // A month counts as 30 days and only exact multiples qualify: 150 gives 5 months,
                // but 161 floors to 5 and fails the check because 5 * 30 is 150.
                var months = (int)Math.Floor(1.0f * value / 30);
                if (value == Math.Floor(1.0f * months * 30) && months < 64)
                {
                    yield return (months, RunTimeBaseUnit.MONTHS); // These are months ( also supported by weeks and days )
                }
            }
        }).ToArray();

        public FakeLubricator()
        {

            this.UId = Guid.NewGuid().ToString();
            this.Id = Support.Randomization.GenerateRandomId(6);
            // Requires UserDataAccess.GetUser to hold a user with a UserModel, because the fake
            // takes its area from it.
            this.CustomerAreaId = UserDataAccess.GetUser.UserModel.AreaId;
            this.IsLatest = true;
            this.InConflict = Support.Randomization.GenerateRandomBoolean(15);
            // BroadcastData must be assigned before ConnectionData, because
            // GenerateRandomConnectionData copies status, canister size, drive, id and RSSI from
            // it.
            this.BroadcastData = GenerateRandomBroadcast();
            this.ConnectionData = GenerateRandomConnectionData();
            this.scanDataFake.BleDevice = new object();

            this.simulationTimer = new Timer();
            // AutoReset keeps the timer firing at this interval until StopSimulationTimer is
            // called.
            this.simulationTimer.Interval = Randomization.GenerateRandomInt(this.MinimumBroadcastInterval, this.MaximumBroadcastInterval);
            this.simulationTimer.Elapsed += this.SimulationTimer_Elapsed;
            this.simulationTimer.AutoReset = true;
        }

        public Task ConnectTo()
        {
            // Runs on the thread pool, so ConnectionChanged is raised off the caller's thread
            // after the simulated delay.
            return Task.Run(async () =>
            {
                // Time a lubricator need to connect
                await Task.Delay(Randomization.GenerateRandomInt(500, 3000));

                // On a failed attempt neither the timer nor ConnectionState changes, yet the event
                // below still fires with the current state.
                if (this.simulateConnectionFailCount++ % 5 != 0)
                {
                    // The timer of a connection not ended by Disconnect would end this one.
                    this.maxConnectionTime?.Dispose();
                    this.maxConnectionTime = new Timer();
                    // Fires once after 100000 ms, and ConnectionTimeout_Elapsed then drops the
                    // connection.
                    this.maxConnectionTime.Interval = 100000; 
                    this.maxConnectionTime.Elapsed += this.ConnectionTimeout_Elapsed;
                    this.maxConnectionTime.AutoReset = false;
                    this.maxConnectionTime.Start();
                    this.ConnectionState = LubricatorConnectionState.Connected;
                }

                this.ConnectionChanged?.Invoke(this, this.ConnectionState);

            });
        }

        public void Disconnect()
        {
            // The null check covers a Disconnect before any successful ConnectTo; the field keeps
            // the disposed timer afterwards.
            if (this.maxConnectionTime != null)
            {
                this.maxConnectionTime.Stop();
                this.maxConnectionTime.Dispose();
            }

            // Raises no event itself; ConnectionTimeout_Elapsed raises ConnectionChanged after
            // calling this.
            this.ConnectionState = LubricatorConnectionState.NotConnected;
        }

        private void ConnectionTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Disconnect();
            this.ConnectionChanged?.Invoke(this, this.ConnectionState);
        }

        public bool IsBroadcastEnabled
        {
            get => this.isBroadcastEnabled;
            set
            {
                isBroadcastEnabled = value;
                // Raised after the field is stored, so handlers that read IsBroadcastEnabled see
                // the new value.
                this.BroadcastChanged?.Invoke(this, value);
            }
        }

        public void StartSimulationTimer()
        {
            // Time a lubricator needs to start broadcasting
            Task.Run(async () =>
            {
                // The start delay is a random multiple of 100 ms. The method returns before this
                // delay ends and the timer starts.
                await Task.Delay(Randomization.GenerateRandomInt(1, 50) * 100);
                this.simulationTimer.Start();
            });
        }

        public void StopSimulationTimer()
        {
            this.simulationTimer.Stop();
        }

        private void SimulationTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.BroadcastData.LubricatorId = this.Id;
            // Random walk of signal strength within 5 of the last value: -70 gives a new value
            // between -75 and -65. At or below -90, the value is drawn from -90 to -85 so it stops
            // falling.
            this.BroadcastData.Rssi = Randomization.GenerateRandomSByte(
                this.BroadcastData.Rssi <= -90 ? -90 : this.BroadcastData.Rssi - 5,
                this.BroadcastData.Rssi <= -90 ? -85 : this.BroadcastData.Rssi + 5
            );

            // Without a Pin the broadcast carries the raw drive value 15; with one it carries
            // LubricatorType.
            if (this.Pin == null)
            {
                this.BroadcastData.Drive = (LubricatorType)15;
            }
            else 
            {
                this.BroadcastData.Drive = this.LubricatorType;
            }

            // Re-encodes the whole payload each tick so the new RSSI and drive are included.
            this.scanDataFake.data = Advertisment.EncodeAdvertisment(this.BroadcastData);

            this.FakeBroadcastTriggered?.Invoke(this, this.scanDataFake);
        }

        private LubricatorBroadcastData GenerateRandomBroadcast()
        {
            var broadcastData = new LubricatorBroadcastData();
            broadcastData.LubricatorId = this.Id;
            broadcastData.Rssi = Randomization.GenerateRandomSByte(-90, 10);
            broadcastData.TxPowerLevel = Randomization.GenerateRandomInt(-60, 0);
            // Set before CanisterSize is chosen, because the canister list depends on it; ULTRA
            // draws from LC500, LC750, LC1000 or NO_LC.
            this.LubricatorType = LubricatorType.ULTRA;
            broadcastData.Drive = this.LubricatorType;
            // Taken from validRunTimes, so RunTimeValue always stays below 64 for its unit.
            var runtime = Randomization.GenerateRandomOneOf(validRunTimes);
            broadcastData.RunTimeBase = runtime.unit;
            broadcastData.RunTimeValue = runtime.value;
            broadcastData.CanisterSize = this.LubricatorType == LubricatorType.ULTRA
                ? Randomization.GenerateRandomOneOf(LubricatorCanisterType.LC500, LubricatorCanisterType.LC750, LubricatorCanisterType.LC1000, LubricatorCanisterType.NO_LC)
                : Randomization.GenerateRandomOneOf(LubricatorCanisterType.LC60, LubricatorCanisterType.LC120, LubricatorCanisterType.LC250, LubricatorCanisterType.LC500, LubricatorCanisterType.NO_LC);
            broadcastData.LcLevel = (short)Randomization.GenerateRandomInt(0, 1500);
            broadcastData.Status = Randomization.GenerateRandomEnum<LubricatorStatus>();

            return broadcastData;
        }

        private LubricatorConnectionData GenerateRandomConnectionData()
        {
            var connectionData = new LubricatorConnectionData();

            connectionData.ActualTemperature = Convert.ToSByte(Randomization.GenerateRandomInt(10, 30));
            connectionData.Area = $"rnd-area-{Randomization.GenerateRandomInt(10000, 99999)}";
            connectionData.BatteryLevel = Randomization.GenerateRandomInt(0, 100);
            connectionData.ConnectionState = Randomization.GenerateRandomEnum<LubricatorConnectionState>();
            // Status, canister size, drive, MAC and lubricator reception are copied from
            // BroadcastData so connection and broadcast agree.
            connectionData.DeviceState = this.BroadcastData.Status;
            connectionData.DispenserValue = Randomization.GenerateRandomInt(20, 80);
            // The LastExchange, LcSize, RemainingVolume and SetPeriod setters each recompute
            // NextExchange inside LubricatorConnectionData.
            connectionData.LastExchange = DateTime.Now;
            connectionData.LcSize = this.BroadcastData.CanisterSize;
            connectionData.LubricationSystem = this.BroadcastData.Drive;
            connectionData.Lubricant = Randomization.GenerateRandomOneOf(lubricants);
            connectionData.MacAddress = this.BroadcastData.LubricatorId;
            // Max is drawn from ActualTemperature up to 50 and Min from -10 up to
            // ActualTemperature, so the two bracket the current reading.
            connectionData.MaxTemperature = Randomization.GenerateRandomSByte(connectionData.ActualTemperature, 50);
            connectionData.MinTemperature = Randomization.GenerateRandomSByte(-10, connectionData.ActualTemperature);
            connectionData.NumberPurges = Randomization.GenerateRandomInt(1, 10);
            connectionData.OverallDispenserValue = Randomization.GenerateRandomInt(20, 5000);
            connectionData.Plant = $"rnd-plant-{Randomization.GenerateRandomInt(10000, 99999)}";
            connectionData.Point = $"rnd-point-{Randomization.GenerateRandomInt(10000, 99999)}";
            connectionData.ReceptionValue = Randomization.GenerateRandomSByte(-100, 10);
            connectionData.ReceptionValueLubricator = this.BroadcastData.Rssi;
            connectionData.RemainingVolume = Randomization.GenerateRandomInt(10,100);
            // Packs unit and value into the single SetPeriod byte, which LubricatorConnectionData
            // decodes again through RuntimeBase and RuntimeValue.
            connectionData.SetPeriod = this.BroadcastData.RunTimeBase.GetSetPeriod(this.BroadcastData.RunTimeValue);
            connectionData.SwVersion = $"{Randomization.GenerateRandomInt(0, 2)}.{Randomization.GenerateRandomInt(0, 5)}";
            connectionData.TxPower = Randomization.GenerateRandomSByte(-50, 50);
            connectionData.PurgeState = LubricatorConnectionData.ePurgeState.Idle;

            return connectionData;
        }

        public void Dispose()
        {
            // Disconnect stops and disposes the connection timer first; then the simulation timer
            // is stopped and disposed.
            this.Disconnect();
            this.StopSimulationTimer();
            this.simulationTimer.Dispose();
        }
    }
}
