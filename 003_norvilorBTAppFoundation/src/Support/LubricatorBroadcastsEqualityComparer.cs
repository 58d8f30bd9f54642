using System.Collections.Generic;

namespace norvilor.BTApp.Foundation.Support
{
    /// <summary>
    /// Compares the fields that define device state. Rssi, TxPowerLevel and LcLevel are ignored, so
    /// signal-strength changes alone don't count as different. The hash uses the same fields.
    /// </summary>
    public class LubricatorBroadcastsEqualityComparer : IEqualityComparer<LubricatorBroadcastData>
    {
        public bool Equals(LubricatorBroadcastData x, LubricatorBroadcastData y)
        {
            if (x == null) return y == null;

            var yy = y as LubricatorBroadcastData;
			if (y == null) return false;
			return x.CanisterSize == yy.CanisterSize &&
				x.Drive == yy.Drive &&
                x.LubricatorId == yy.LubricatorId &&
                x.RunTimeBase == yy.RunTimeBase &&
                x.RunTimeValue == yy.RunTimeValue &&
                x.RemainingPeriod == yy.RemainingPeriod &&
				x.DischargePeriod == yy.DischargePeriod &&
                x.Status == yy.Status;
        }

        public int GetHashCode(LubricatorBroadcastData obj)
        {
            return string.Format($"{obj.CanisterSize}_{obj.Drive}_{obj.LubricatorId}_{obj.RunTimeBase}_{obj.RunTimeValue}_{obj.Status}_{obj.DischargePeriod}_{obj.RemainingPeriod}").GetHashCode();
        }
    }
}
