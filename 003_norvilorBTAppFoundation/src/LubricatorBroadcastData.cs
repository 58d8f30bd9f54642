/*
 * Models one lubricator broadcast and derives its periods. Drive, CanisterSize, Status and
 * RunTimeBase are kept as lower-case strings in the underscore-prefixed properties and parsed
 * case-insensitively on each read. Drive, CanisterSize and Status are JSON-ignored, so
 * serialization carries their string forms. Changing RunTimeValue or RunTimeBase recomputes
 * DischargePeriod and RemainingPeriod through ModelHelper, while CanisterSize and LcLevel
 * recompute only RemainingPeriod. ModelHelper holds the canister and days-per-unit tables and the
 * rounding arithmetic.
 */
using System;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation
{
	public class LubricatorBroadcastData
	{
		public static LubricatorBroadcastData Clone(LubricatorBroadcastData original)
		{
			if (original != null)
			{
				// Setters run in initializer order, so copying RunTimeValue, RunTimeBase,
				// CanisterSize and LcLevel recomputes periods from partly copied state; the last
				// two assignments then overwrite both periods with the original's stored values.
				return new LubricatorBroadcastData
				{
					LubricatorId = original.LubricatorId,
					Rssi = original.Rssi,
					TxPowerLevel = original.TxPowerLevel,
					RunTimeValue = original.RunTimeValue,
					RunTimeBase = original.RunTimeBase,
					Drive = original.Drive,
					CanisterSize = original.CanisterSize,
					Status = original.Status,
					LcLevel = original.LcLevel,
					DischargePeriod = original.DischargePeriod,
					RemainingPeriod = original.RemainingPeriod
				};
			}

			return null;
		}

		public string LubricatorId { get; set; }
		public System.SByte Rssi { get; set; }
		public int TxPowerLevel { get; set; }
		private int runTimeValue;
		public int RunTimeValue
		{
			get => this.runTimeValue;
			// Recomputes both periods only when the value actually changes, so reassigning the
			// same number keeps whatever periods were last stored.
			set
			{
				var before = this.runTimeValue;
				this.runTimeValue = value;
				if (this.runTimeValue != before)
				{
					UpdateDischargePeriod();
					UpdateRemainingPeriod();
				}
			}
		}

		public string _RunTimeBase { get; set; }
		public RunTimeBaseUnit? RunTimeBase
		{
			get
			{
				// A null or unrecognised string yields null rather than throwing.
				if (Enum.TryParse(_RunTimeBase, ignoreCase: true, out RunTimeBaseUnit unit))
				{
					return unit;
				}
				else
				{
					return default(RunTimeBaseUnit?);
				}
			}
			set
			{
				// Compares parsed values, so assigning the unit already stored, whatever its
				// casing, leaves the string and periods untouched; assigning null stores a null
				// string.
				RunTimeBaseUnit? prev = this.RunTimeBase;
				if (value != prev)
				{
					this._RunTimeBase = value?.ToString().ToLower();
					UpdateDischargePeriod();
					UpdateRemainingPeriod();
				}
			}
		}

		public string _Drive { get; set; }
		[JsonIgnore]
		public LubricatorType? Drive
		{
			get
			{
				if (Enum.TryParse(_Drive, ignoreCase: true, out LubricatorType type))
				{
					return type;
				}
				else
				{
					return default(LubricatorType?);
				}
			}
			// Drive feeds neither period, so this setter recomputes nothing.
			set { _Drive = value?.ToString().ToLower(); }
		}

		public string _CanisterSize { get; set; }
		[JsonIgnore]
		public LubricatorCanisterType CanisterSize
		{
			get
			{
				if (Enum.TryParse(_CanisterSize, ignoreCase: true, out LubricatorCanisterType val))
				{
					return val;
				}
				else
				{
					// An unparsable or null string reads as NO_LC, whose maximum level of 0 makes
					// RemainingPeriod 0.
					return LubricatorCanisterType.NO_LC;
				}
			}
			set
			{
				// Because a null string already reads as NO_LC, assigning NO_LC then stores
				// nothing; only RemainingPeriod depends on canister size, so DischargePeriod is
				// not touched.
				if (this.CanisterSize != value)
				{
					this._CanisterSize = value.ToString().ToLower();
					UpdateRemainingPeriod();
				}
			}
		}

		public string _Status { get; set; }
		[JsonIgnore]
		public LubricatorStatus? Status
		{
			get
			{
				if (Enum.TryParse(_Status, ignoreCase: true, out LubricatorStatus status))
				{
					return status;
				}
				else
				{
					return default(LubricatorStatus?);
				}
			}
			set { _Status = value?.ToString().ToLower(); }
		}

		private short lcLevel;
		public short LcLevel
		{
			get => this.lcLevel;
			set
			{
				var before = this.lcLevel;
				this.lcLevel = value;
				// Only RemainingPeriod uses the level, so DischargePeriod is left alone.
				if(this.lcLevel != before)
				{
					UpdateRemainingPeriod();
				}
			}
		}

		/// <summary>
		/// Plain settable properties: they hold the last computed or directly assigned value and
		/// are not recomputed on read.
		/// </summary>
		public int DischargePeriod { get; set; }
		public int RemainingPeriod { get; set; }

		private void UpdateRemainingPeriod()
		{
			this.RemainingPeriod = ModelHelper.CalculateRemainingPeriod(this.CanisterSize, this.RunTimeBase, this.RunTimeValue, this.LcLevel);
		}

		private void UpdateDischargePeriod()
		{
			this.DischargePeriod = ModelHelper.CalculateDischargePeriod(this.RunTimeBase, this.RunTimeValue);
		}
	}

	public static class ModelHelper
	{
		public static System.Collections.Generic.Dictionary<LubricatorCanisterType, ushort> LcMaxLevel = new System.Collections.Generic.Dictionary<LubricatorCanisterType, ushort>()
		{
			{LubricatorCanisterType.LC500, 500},
			{LubricatorCanisterType.LC750, 750},
			{LubricatorCanisterType.LC1000, 1000},
			{LubricatorCanisterType.LC1500, 1500},
			{LubricatorCanisterType.LC2000, 2000},
			{LubricatorCanisterType.LC60, 60},
			{LubricatorCanisterType.LC120, 120},
			{LubricatorCanisterType.LC250, 250},
			{LubricatorCanisterType.NO_LC, 0}
		};

		/// <summary>
		/// Days per runtime unit. OFF maps to 0, so every period computed with OFF is 0.
		/// </summary>
		public static System.Collections.Generic.Dictionary<RunTimeBaseUnit?, double> RemDayBase = new System.Collections.Generic.Dictionary<RunTimeBaseUnit?, double>()
		{
			{RunTimeBaseUnit.OFF, 0.0},
			{RunTimeBaseUnit.DAYS, 1.0},
			{RunTimeBaseUnit.WEEKS, 7.0},
			{RunTimeBaseUnit.MONTHS, 30.4}
		};

		/// <summary>
		/// Fill ratio times days per unit times runtime, rounded half up. Example: LC750
		/// (750), level 375, MONTHS, 6 gives 0.5*30.4*6+0.5 = 91.7, returned as 91. Results below 1
		/// become 0.
		/// </summary>
		public static int CalculateRemainingPeriod(LubricatorCanisterType canisterSize, RunTimeBaseUnit? runTimeBase, int runTimeValue, int lcLevel)
		{
			var maxLevel = ModelHelper.LcMaxLevel.TryGetValue(canisterSize, out var level) ? level : (ushort)0;
			// A null base or a unit missing from RemDayBase counts as 0 days.
			var remDayBase = runTimeBase != null ? ModelHelper.RemDayBase.TryGetValue(runTimeBase, out var day) ? day : 0 : 0;
			// A maximum level of 0, as for NO_LC or a type missing from LcMaxLevel, gives a ratio
			// of 0 instead of a division by zero.
			var rem = (maxLevel == 0 ? 0 : System.Convert.ToSingle(lcLevel) / System.Convert.ToSingle(maxLevel))
				* remDayBase
				* runTimeValue
				+ 0.5;
			// Adding 0.5 and then truncating in the ushort cast rounds half up; negative or tiny
			// results fall under 1 and become 0.
			return (ushort)(rem < 1 ? 0 : rem);
		}

		public static int CalculateDischargePeriod(RunTimeBaseUnit? runTimeBase, int runTimeValue)
		{
			var remDayBase = runTimeBase != null ? ModelHelper.RemDayBase.TryGetValue(runTimeBase, out var day) ? day : 0 : 0;
			// Example: WEEKS and 4 gives 7*4+0.5 = 28.5, returned as 28; MONTHS and 6 gives
			// 30.4*6+0.5 = 182.9, returned as 182.
			var disc = remDayBase * runTimeValue + 0.5;
			return (ushort)(disc < 1 ? 0 : disc);
		}

		public static System.DateTime CalculateNextExchange(int remainingPeriod, System.DateTime? lastExchange)
		{
			// A null last exchange counts from the current local time.
			return (lastExchange ?? System.DateTime.Now).AddDays(remainingPeriod);
		}
	}
}
