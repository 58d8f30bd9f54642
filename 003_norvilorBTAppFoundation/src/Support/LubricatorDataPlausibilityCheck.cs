/*
 * Checks whether a lubricator's broadcast values agree with its connection data field by field:
 * drive against lubrication system, canister size, runtime base and value, level against remaining
 * volume, and status against device state. One overload takes the lubricator itself, the other
 * looks it up by MAC address and assigns the given data first.
 * SetBroadcastDataConsistentToConnectionDataAsync copies the connection values into a cloned
 * broadcast, stores it and waits briefly for the change event, and IsPeriodValid checks the
 * runtime range.
 */
using System;
using norvilor.BTApp.Foundation.Models;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.Support
{
    /// <summary>
    /// Verifies lubricator values derived from advertising message with values derived from database for plausibility.
    /// </summary>
    public static class LubricatorDataPlausibilityCheck
    {
        public static bool IsLubricatorDataConsistent(Lubricator lub)
        {
            // With no connection data the two count as consistent only if broadcast data is absent
            // as well.
            if (lub.ConnectionData == null)
            {
                // Ein Lubricator, für den noch keine Connection-Daten gelesen wurden, weist auch keinen Drive-Parameter auf
                return lub.BroadcastData == null;
            }

            // RemainingVolume is converted to short before it is compared with LcLevel.
            return
                lub.BroadcastData.Drive == lub.ConnectionData.LubricationSystem &&
                lub.BroadcastData.CanisterSize == lub.ConnectionData.LcSize &&
                lub.BroadcastData.RunTimeBase == lub.ConnectionData.RuntimeBase &&
                lub.BroadcastData.RunTimeValue == lub.ConnectionData.RuntimeValue &&
                lub.BroadcastData.LcLevel == Convert.ToInt16(lub.ConnectionData.RemainingVolume) &&
                lub.BroadcastData.Status == lub.ConnectionData.DeviceState.Value
                ;
        }

        public static bool IsLubricatorDataConsistent(LubricatorConnectionData data)
        {
            var lub = LubricatorAccess.Shared.Get(data.MacAddress);

            // A MAC address with no stored lubricator is treated as consistent.
            if (lub == null)
            {
                return true;
            }

            // Assigns the data onto the lubricator object that Get returned before comparing.
            lub.ConnectionData = data;

            if (lub.ConnectionData == null)
            {
			// Ein Lubricator, für den noch keine Connection-Daten gelesen wurden, weist auch keinen Drive-Parameter auf
			return lub.BroadcastData == null;
            }

		return
			lub.BroadcastData.Drive == lub.ConnectionData.LubricationSystem &&
			lub.BroadcastData.CanisterSize == lub.ConnectionData.LcSize &&
			lub.BroadcastData.RunTimeBase == lub.ConnectionData.RuntimeBase &&
			lub.BroadcastData.RunTimeValue == lub.ConnectionData.RuntimeValue &&
			lub.BroadcastData.LcLevel == Convert.ToInt16(lub.ConnectionData.RemainingVolume) &&
			lub.BroadcastData.Status == lub.ConnectionData.DeviceState.Value
			;
        }

        public static async Task SetBroadcastDataConsistentToConnectionDataAsync(LubricatorConnectionData data)
        {
            // Edits a clone, so the changes reach the store only through InsertOrReplace.
            var lub = Lubricator.Clone(LubricatorAccess.Shared.Get(data.MacAddress));
            lub.ConnectionData = data;

            // Each changed setter recomputes periods: RunTimeBase and RunTimeValue both,
            // CanisterSize and LcLevel the remaining one; for example LC750, MONTHS, 6 and volume
            // 375 end as RemainingPeriod 91 and DischargePeriod 182.
            lub.BroadcastData.Drive = lub.ConnectionData.LubricationSystem;
            lub.BroadcastData.CanisterSize = lub.ConnectionData.LcSize;
            lub.BroadcastData.RunTimeBase = lub.ConnectionData.RuntimeBase;
            lub.BroadcastData.RunTimeValue = lub.ConnectionData.RuntimeValue;
            lub.BroadcastData.LcLevel = Convert.ToInt16(lub.ConnectionData.RemainingVolume);
            lub.BroadcastData.Status = lub.ConnectionData.DeviceState.Value;

            var multiSignalTask = new MultiSignalTask();

            LubricatorAccess.Shared.InsertOrReplace(lub.BroadcastData);
            // The handler is attached only after InsertOrReplace returns, so the wait ends on the
            // next LubricatorChanged event of any kind, since no predicate is given, or after one
            // second; the result is discarded.
            await multiSignalTask.WaitForEventAsync<Models.DataAccess.LubricatorChangedEventArgs>(
                    handler => LubricatorAccess.Shared.LubricatorChanged += handler,
                    handler => LubricatorAccess.Shared.LubricatorChanged -= handler,
                    null,
                    multiSignalTask.GetTimeoutSecondsToken(1)
                    );
        }

        /// <summary>
        /// Only WEEKS with 1 to 26 and MONTHS with 1 to 12 pass; DAYS, OFF and a null base always
        /// fail.
        /// </summary>
        public static bool IsPeriodValid(Lubricator lub)
        {
            const int MaxValueForWeeks = 26;
            const int MaxValueForMonth = 12;

            var runTimeValue = lub.BroadcastData.RunTimeValue;

            if (lub.BroadcastData.RunTimeBase == RunTimeBaseUnit.WEEKS)
            {
                return runTimeValue > 0 && runTimeValue <= MaxValueForWeeks;
            }
            else if (lub.BroadcastData.RunTimeBase == RunTimeBaseUnit.MONTHS)
            {
                return runTimeValue > 0 && runTimeValue <= MaxValueForMonth;
            }
            else return false;
        }
    }
}
