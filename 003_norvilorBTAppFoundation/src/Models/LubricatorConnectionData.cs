/*
 * Holds the values read from a lubricator over a connection. Enum values are kept as lowercase
 * strings in underscore properties, which are serialized, behind typed wrappers marked JsonIgnore.
 * Exchange times are stored as milliseconds since 1970, and the first read migrates the obsolete
 * string fields into these. Changing LcSize, SetPeriod, LastExchange or RemainingVolume recomputes
 * the next exchange time from canister size, run time and remaining volume. SetPeriod packs
 * run-time unit and value into one byte, decoded through RuntimeBase and RuntimeValue.
 */
using Newtonsoft.Json;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Linq;

namespace norvilor.BTApp.Foundation.Models
{
    // Values are read from the Lubricator
    public class LubricatorConnectionData
    {


        /// <summary>
        /// Copies each listed value into a new instance, and null yields null. Initializers run in
        /// listed order, and the LcSize, SetPeriod, LastExchange and RemainingVolume setters
        /// recompute the next exchange when their value differs from the default. A nonzero
        /// RemainingVolume, assigned after NextExchange, therefore replaces the copied timestamp
        /// with a recomputed one.
        /// </summary>
        public static LubricatorConnectionData Clone(LubricatorConnectionData original)
        {
            if (original != null)
            {
                return new LubricatorConnectionData()
                {
                    LubricationSystem = original.LubricationSystem,
                    Plant = original.Plant,
                    Area = original.Area,
                    Point = original.Point,
                    DeviceState = original.DeviceState,
                    ReceptionValue = original.ReceptionValue,
                    LcSize = original.LcSize,
                    SetPeriod = original.SetPeriod,
                    ConnectionState = original.ConnectionState,
                    MacAddress = original.MacAddress,
                    LastExchange = original.LastExchange,
                    NextExchange = original.NextExchange,
                    ActualTemperature = original.ActualTemperature,
                    MinTemperature = original.MinTemperature,
                    MaxTemperature = original.MaxTemperature,
                    NumberPurges = original.NumberPurges,
                    DispenserValue = original.DispenserValue,
                    OverallDispenserValue = original.OverallDispenserValue,
                    RemainingVolume = original.RemainingVolume,
                    SwVersion = original.SwVersion,
                    BatteryLevel = original.BatteryLevel,
                    TxPower = original.TxPower,
                    ReceptionValueLubricator = original.ReceptionValueLubricator,
                    Lubricant = original.Lubricant,
                    PurgeState = original.PurgeState,
                    PinTimeOut = original.PinTimeOut,
                };
            }
            return null;
        }

        /// <summary>
        /// Serialized lowercase name of LubricationSystem.
        /// </summary>
        public string _LubricationSystem { get; set; }

        /// <summary>
        /// A null or unparsable string reads as null, and setting null clears the string.
        /// </summary>
        [JsonIgnore]
        public LubricatorType? LubricationSystem { get =>
                Enum.TryParse(_LubricationSystem, true, out LubricatorType lubricationSystem)
                    ? lubricationSystem
                    : (LubricatorType?)null;
            set => _LubricationSystem = value?.ToString().ToLower();
        }


        public string Plant { get; set; }
        public string Area { get; set; }
        public string Point { get; set; }

        public string _DeviceState { get; set; }

        [JsonIgnore]
        public LubricatorStatus? DeviceState { get =>
                Enum.TryParse(_DeviceState, true, out LubricatorStatus deviceState )
                    ? deviceState
                    : (LubricatorStatus?)null;
            set => _DeviceState = value?.ToString().ToLower();
        }


        /// <summary>
        /// Returns "Ok" when the Ok flag is set in DeviceState, otherwise an empty string.
        /// </summary>
        public string PositiveDeviceState {
            get {
                if (DeviceState != null)
                {
                    if (DeviceState.Value.HasFlag(LubricatorStatus.Ok))
                    {
                        return Enum.GetName(typeof(LubricatorStatus), LubricatorStatus.Ok);
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Exactly OFF returns "OFF", and null returns empty. Otherwise it lists, one per line,
        /// every defined status except Ok and OFF whose bits all lie in DeviceState; the byte cast
        /// relies on the enum being byte-backed.
        /// </summary>
        public string NegativeDeviceStateList
        {
            get
            {
                if (DeviceState == LubricatorStatus.OFF)
                {
                    return DeviceState.ToString();
                }
                if (DeviceState == null)
                {
                    return string.Empty; 
                }
                return string.Join(
                    Environment.NewLine,
                    Enum
                        .GetValues(typeof(LubricatorStatus))
                        .Cast<byte>()
                        .Where((f) => f != (byte)LubricatorStatus.Ok && f != (byte)LubricatorStatus.OFF && ((f & (byte)DeviceState) == f))
                        .Select((o) => Enum.GetName(typeof(LubricatorStatus), o))
                        .ToList());
            }
        }

        public sbyte ReceptionValue { get; set; }

        public string _LcSize { get; set; }

        /// <summary>
        /// An unparsable or missing value reads as NO_LC. The setter compares against the parsed
        /// value and writes and recomputes only on a change.
        /// </summary>
        [JsonIgnore]
        public LubricatorCanisterType LcSize {
            get => Enum.TryParse(_LcSize, true, out LubricatorCanisterType argLcSize) ? argLcSize : LubricatorCanisterType.NO_LC;
            set
            {
                if (this.LcSize != value)
                {
                    _LcSize = value.ToString().ToLower();
                    this.UpdateNextExchange();
                }
            }
        }

        private byte setPeriod;
        /// <summary>
        /// Packed unit and value; a change triggers the next-exchange recomputation.
        /// </summary>
        public byte SetPeriod
        {
            get => setPeriod; set
            {
                if (setPeriod != value)
                {
                    this.setPeriod = value;
                    this.UpdateNextExchange();
                }
            }
        }

        /// <summary>
        /// Not serialized, so it is not persisted and is reset to its default when loaded.
        /// </summary>
        [JsonIgnore]
        public LubricatorConnectionState ConnectionState { get; set; }

        public string MacAddress { get; set; }

        /// <summary>
        /// Zero means no last exchange is known.
        /// </summary>
        public long _LastExchangeTimestamp { get; set; }

        [Obsolete("This Property is obsolete. Use _LastExchangeTimestamp instead!")]
        public string _LastExchange { get; set; }

        public DateTime? LastExchange
        {
            // Reading has side effects. A record holding only the obsolete string is parsed,
            // converted to milliseconds and its string cleared, so later reads use the timestamp.
            // An unparsable string is cleared and reads as null, and any exception also yields
            // null.
            get
            {
                try
                {
                    if (this._LastExchange != null && this._LastExchangeTimestamp == 0L )
                    {
                        if (DateTime.TryParse(this._LastExchange, out var result))
                        {
                            this._LastExchangeTimestamp =
                                Support.DateTimeHelper.GetMillisecondsFrom1970(result);
                            this._LastExchange = null;
                            return result;
                        }
                        else
                        {
                            this._LastExchangeTimestamp = 0;
                            this._LastExchange = null;
                            return null;
                        }
                    }
                    else if (this._LastExchangeTimestamp == 0)
                    {
                        return null;
                    }
                    else
                    {
                        return DateTimeHelper.GetUtcDateTimeFromMillis(this._LastExchangeTimestamp);
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }
            set
            {
                // Compares against the getter, which may migrate first; null stores 0. Either way
                // the next exchange is recomputed.
                if (this.LastExchange != value)
                {
                    if (value != null)
                    {
                        this._LastExchangeTimestamp = Support.DateTimeHelper.GetMillisecondsFrom1970(value.Value);
                    }
                    else
                    {
                        this._LastExchangeTimestamp = 0;
                    }
                    this.UpdateNextExchange();
                }
            }
        }

        public long _NextExchangeTimestamp { get; set; }
        [Obsolete("This Property is obsolete. Use _NextExchangeTimestamp instead!")]
        public string _NextExchange { get; set; }

        /// <summary>
        /// Unlike LastExchange this is not nullable. A zero or unparsable timestamp reads as the
        /// time for millisecond 0, and an exception returns the local current time.
        /// </summary>
        public DateTime NextExchange
        {
            get
            {
                try
                {
                    if (this._NextExchange != null && this._NextExchangeTimestamp == 0L)
                    {
                        if (DateTime.TryParse(this._NextExchange, out var result))
                        {
                            this._NextExchangeTimestamp =
                                Support.DateTimeHelper.GetMillisecondsFrom1970(result);
                            this._NextExchange = null;
                            return result;
                        }
                        else
                        {
                            this._NextExchangeTimestamp = 0;
                            this._NextExchange = null;
                            return DateTimeHelper.GetUtcDateTimeFromMillis(0);
                        }
                    }
                    else if (this._NextExchangeTimestamp == 0)
                    {
                        return DateTimeHelper.GetUtcDateTimeFromMillis(0);
                    }
                    else
                    {
                        return DateTimeHelper.GetUtcDateTimeFromMillis(_NextExchangeTimestamp);
                    }
                }
                catch (Exception)
                {
                    return DateTime.Now;
                }
            }
            // Only stores the timestamp; it does not trigger any recomputation.
            set 
            {
                if(this.NextExchange != value)
                {
                    this._NextExchangeTimestamp = Support.DateTimeHelper.GetMillisecondsFrom1970(value);
                }
            }
        }

        public sbyte ActualTemperature { get; set; }
        public sbyte MinTemperature { get; set; }
        public sbyte MaxTemperature { get; set; }
        public int NumberPurges { get; set; }
        public float DispenserValue { get; set; }
        public float OverallDispenserValue { get; set; }

        private float remainingVolume;
        /// <summary>
        /// A change recomputes the next exchange. The value is truncated to an int there, so 42.9
        /// counts as 42.
        /// </summary>
        public float RemainingVolume { get => remainingVolume;
            set { 
                if (this.remainingVolume != value) { 
                    this.remainingVolume = value;
                    this.UpdateNextExchange();
                }
            }
        }
        public string SwVersion { get; set; }
        public int BatteryLevel { get; set; }

        public sbyte TxPower { get; set; }
        public sbyte ReceptionValueLubricator { get; set; }

        public string Lubricant { get; set; }

        /// <summary>
        /// "0" parses as Idle because Enum.Parse accepts numeric strings.
        /// </summary>
        public string _PurgeState { get; set; } = "0";

        /// <summary>
        /// Reads throw if _PurgeState holds neither a name nor a number of ePurgeState; writes
        /// store the lowercase name.
        /// </summary>
        [JsonIgnore]
        public ePurgeState PurgeState { get => (ePurgeState)Enum.Parse(typeof(ePurgeState), _PurgeState, true); set => _PurgeState = value.ToString().ToLower(); }

        /// <summary>
        /// Value in Seconds
        /// </summary>
        public byte PinTimeOut { get; set; }

        /// <summary>
        /// Derived from SetPeriod and never stored, so the two cannot diverge.
        /// </summary>
        [JsonIgnore]
        public RunTimeBaseUnit RuntimeBase { get => (RunTimeBaseUnit)this.SetPeriod.GetRuntimeBase(); }
        [JsonIgnore]
        public int RuntimeValue { get => this.SetPeriod.GetRuntimeValue(); }
        public enum ePurgeState : byte
        {
            Idle = 0,
            Run1 = 1,
            Run2 = 2,
            Run3 = 3,
            Finished = 4,
            Canceled = 5
        }

        /// <summary>
        /// Derives the remaining period from canister size, run time and remaining volume. It then
        /// projects it from LastExchange and stores the result as milliseconds, bypassing the
        /// NextExchange setter.
        /// </summary>
        private void UpdateNextExchange()
        {
            var remainingPeriod = ModelHelper.CalculateRemainingPeriod(
                this.LcSize,
                this.RuntimeBase,
                this.RuntimeValue,
                (int)this.RemainingVolume
            );

            this._NextExchangeTimestamp = Support.DateTimeHelper.GetMillisecondsFrom1970 (
                ModelHelper.CalculateNextExchange(remainingPeriod, this.LastExchange)
            );
        }
    }
}
