/*
 * Compares connection data across eleven fields, from plant, area and point to software version,
 * and hashes a string joining the same eleven fields so that equal values give equal hashes.
 */
using System.Collections.Generic;

namespace norvilor.BTApp.Foundation.Support
{
    public class LubricatorConnectionDataEqualityComparer : IEqualityComparer<Models.LubricatorConnectionData>
    {
        public bool Equals(Models.LubricatorConnectionData x, Models.LubricatorConnectionData y)
        {
            // Two nulls are equal; one null against a non-null value is not.
            if (x == null || y == null) return x == y;

			return
				x.Plant == y.Plant &&
				x.Area == y.Area &&
				x.Point == y.Point &&
                x.DeviceState == y.DeviceState &&
                x.RemainingVolume == y.RemainingVolume &&
                x.LubricationSystem == y.LubricationSystem &&
				x.SetPeriod == y.SetPeriod &&
				x.LastExchange == y.LastExchange &&
				x.NextExchange == y.NextExchange &&
                x.NumberPurges == y.NumberPurges &&
                x.SwVersion == y.SwVersion
                ;
        }

        public int GetHashCode(Models.LubricatorConnectionData obj)
        {
            // Interpolation formats each field with the current culture.
            return $"{obj.Plant}_{obj.Area}_{obj.Point}_{obj.DeviceState}_{obj.RemainingVolume}_{obj.LubricationSystem}_{obj.SetPeriod}_{obj.LastExchange}_{obj.NextExchange}_{obj.NumberPurges}_{obj.SwVersion}".GetHashCode();
        }
    }
}
