namespace norvilor.BTApp.Frontend.ViewModel
{
    using norvilor.BTApp.Foundation;
    using norvilor.BTApp.Foundation.Extensions;
    using norvilor.BTApp.Foundation.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Item for post-connect list
    /// </summary>
    public class HistoryDataListItemVM
    {
        /// <summary>
        /// Gets or sets the lubrication system.
        /// </summary>
        /// <value>The lubrication system.</value>
        public LubricatorType? LubricationSystem { get; set; }

        /// <summary>
        /// Gets or sets the plant.
        /// </summary>
        /// <value>The plant.</value>
        public string Plant { get; set; }

        /// <summary>
        /// Gets or sets the area.
        /// </summary>
        /// <value>The area.</value>
        public string Area { get; set; }

        /// <summary>
        /// Gets or sets the point.
        /// </summary>
        /// <value>The point.</value>
        public string Point { get; set; }

        /// <summary>
        /// Gets or sets the state of the device.
        /// </summary>
        /// <value>The state of the device.</value>
        public LubricatorStatus? DeviceState { get; set; }

        /// <summary>
        /// Gets or sets the size of the lc.
        /// </summary>
        /// <value>The size of the lc.</value>
        public LubricatorCanisterType LcSize { get; set; }

        /// <summary>
        /// Gets or sets the set period.
        /// </summary>
        /// <value>The set period.</value>
        public byte SetPeriod { get; set; }

        /// <summary>
        /// Gets the runtime value.
        /// </summary>
        /// <value>The runtime value.</value>
        public int RuntimeValue
        {
            get
            {
                // SetPeriod packs value and unit in one byte; the extension methods split it into
                // the two parts.
                return this.SetPeriod.GetRuntimeValue();
            }
        }

        /// <summary>
        /// Gets the runtime unit.
        /// </summary>
        /// <value>The runtime unit.</value>
        public RunTimeBaseUnit RuntimeUnit
        {
            get
            {
                return (RunTimeBaseUnit)this.SetPeriod.GetRuntimeBase();
            }
        }

        /// <summary>
        /// Gets or sets the mac address.
        /// </summary>
        /// <value>The mac address.</value>
        public string MacAddress { get; set; }

        /// <summary>
        /// Gets or sets the last exchange.
        /// </summary>
        /// <value>The last exchange.</value>
        public string LastExchange { get; set; }

        /// <summary>
        /// Gets or sets the next exchange.
        /// </summary>
        /// <value>The next exchange.</value>
        public string NextExchange { get; set; }

        /// <summary>
        /// Gets or sets the minimum temperature.
        /// </summary>
        /// <value>The minimum temperature.</value>
        public int? MinTemperature { get; set; }

        /// <summary>
        /// Gets or sets the maximum temperature.
        /// </summary>
        /// <value>The maximum temperature.</value>
        public int? MaxTemperature { get; set; }

        /// <summary>
        /// Gets or sets the number purges.
        /// </summary>
        /// <value>The number purges.</value>
        public int? NumberPurges { get; set; }

        /// <summary>
        /// Gets or sets the dispenser value.
        /// </summary>
        /// <value>The dispenser value.</value>
        public float? DispenserValue { get; set; }

        /// <summary>
        /// Gets or sets the overall dispenser value.
        /// </summary>
        /// <value>The overall dispenser value.</value>
        public float? OverallDispenserValue { get; set; }

        /// <summary>
        /// Gets or sets the remaining volume.
        /// </summary>
        /// <value>The remaining volume.</value>
        public float? RemainingVolume { get; set; }

        /// <summary>
        /// Gets or sets the sw version.
        /// </summary>
        /// <value>The sw version.</value>
        public string SwVersion { get; set; }

        /// <summary>
        /// Gets or sets the battery level.
        /// </summary>
        /// <value>The battery level.</value>
        public int? BatteryLevel { get; set; }

        /// <summary>
        /// Gets or sets the time received UTC.
        /// </summary>
        /// <value>The time received UTC.</value>
        public DateTime TimeReceivedUtc { get; set; }

        /// <summary>
        /// Gets the state of the positive device.
        /// </summary>
        /// <value>The state of the positive device.</value>
        public string PositiveDeviceState
        {
            get
            {
                if (this.DeviceState.HasValue)
                {
                    LubricatorStatus val = this.DeviceState.GetValueOrDefault();
                    // Status is a flag set, so Ok may be combined with other flags; only the Ok
                    // flag is named here.
                    if (val.HasFlag(LubricatorStatus.Ok))
                    {
                        return Enum.GetName(typeof(LubricatorStatus), LubricatorStatus.Ok);
                    }

                    return string.Empty;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the state of the negative device.
        /// </summary>
        /// <value>The state of the negative device.</value>
        public string NegativeDeviceStateList
        {
            get
            {
                // Lists every defined flag other than Ok that is set in DeviceState, one per line.
                // A value with several named flags gives several lines; a zero-valued member would
                // always match. Empty if DeviceState is null.
                return string.Join(Environment.NewLine, (System.Linq.Enumerable.Cast<byte>(Enum.GetValues(typeof(LubricatorStatus)))
                                                                               .Where(f => f != (int)LubricatorStatus.Ok
                                                                                           && this.DeviceState.HasValue
                                                                                           && (f & (int)this.DeviceState) == f)
                                                                               .Select(o => Enum.GetName(typeof(LubricatorStatus), o))
                                                                               .ToList()));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryDataListItemVM" /> class.
        /// </summary>
        /// <param name="data">The data.</param>
        public HistoryDataListItemVM(LubricatorConnectionData data)
        {
            this.Area = data.Area;
            this.BatteryLevel = data.BatteryLevel;
            this.DeviceState = data.DeviceState;
            this.DispenserValue = data.DispenserValue;
            // A missing last exchange is shown as the fixed text "invalid" rather than a date.
            this.LastExchange = data.LastExchange.HasValue ? data.LastExchange.Value.ToString("dd.MM.yyyy") : "invalid";
            this.LcSize = data.LcSize;
            this.LubricationSystem = data.LubricationSystem;
            this.MacAddress = data.MacAddress;
            // The temperatures are whole degrees (sbyte), so the casts only widen them.
            this.MaxTemperature = (int)data.MaxTemperature;
            this.MinTemperature = (int)data.MinTemperature;
            this.NextExchange = data.NextExchange.ToString("dd.MM.yyyy");
            this.NumberPurges = data.NumberPurges;
            this.OverallDispenserValue = data.OverallDispenserValue;
            this.Plant = data.Plant;
            this.Point = data.Point;
            this.RemainingVolume = data.RemainingVolume;
            this.SetPeriod = data.SetPeriod;
            this.SwVersion = data.SwVersion;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HistoryDataListItemVM" /> class.
        /// </summary>
        /// <param name="broadcast">The broadcast data.</param>
        public HistoryDataListItemVM(LubricatorBroadcastData broadcast)
        {
            // Broadcasts only carry these four fields; every other property keeps its default, so
            // bindings see nulls, zero and DateTime.MinValue.
            this.LcSize = broadcast.CanisterSize;
            this.LubricationSystem = broadcast.Drive;
            this.DeviceState = broadcast.Status;
            this.MacAddress = broadcast.LubricatorId;
        }
    }
}
