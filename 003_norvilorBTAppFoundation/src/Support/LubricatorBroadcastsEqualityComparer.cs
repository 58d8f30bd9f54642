/*
 * Compares broadcasts by canister size, drive, id, runtime base and value, both periods and
 * status, leaving out Rssi, TxPowerLevel and LcLevel; the enum fields compare as parsed values, so
 * the casing of their backing strings does not matter.
 */
using System.Collections.Generic;

namespace norvilor.BTApp.Foundation.Support
{
    public class LubricatorBroadcastsEqualityComparer : IEqualityComparer<LubricatorBroadcastData>
    {
        public bool Equals(LubricatorBroadcastData x, LubricatorBroadcastData y)
        {
            if (x == null) return y == null;

			if (y == null) return false;
			return x.CanisterSize == y.CanisterSize &&
				x.Drive == y.Drive &&
                x.LubricatorId == y.LubricatorId &&
                x.RunTimeBase == y.RunTimeBase &&
                x.RunTimeValue == y.RunTimeValue &&
                x.RemainingPeriod == y.RemainingPeriod &&
				x.DischargePeriod == y.DischargePeriod &&
                x.Status == y.Status;
        }

        public int GetHashCode(LubricatorBroadcastData obj)
        {
            // Hashes a string joining the same eight fields, so broadcasts that compare equal hash
            // alike.
            return string.Format($"{obj.CanisterSize}_{obj.Drive}_{obj.LubricatorId}_{obj.RunTimeBase}_{obj.RunTimeValue}_{obj.Status}_{obj.DischargePeriod}_{obj.RemainingPeriod}").GetHashCode();
        }
    }
}
