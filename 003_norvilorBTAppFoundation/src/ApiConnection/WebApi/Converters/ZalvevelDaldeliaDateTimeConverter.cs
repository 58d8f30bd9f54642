/*
 * Reads and writes DateTime values as invariant-culture text in the pattern year-month-day
 * hours:minutes:seconds with a literal UTC suffix, assuming UTC and adjusting results to UTC.
 */
using System.Globalization;
using Newtonsoft.Json.Converters;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters
{
	public class ZalvevelDaldeliaDateTimeConverter : IsoDateTimeConverter
	{
		public ZalvevelDaldeliaDateTimeConverter ()
		{
			DateTimeStyles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
			Culture = CultureInfo.InvariantCulture;
			DateTimeFormat = "yyyy-MM-dd HH:mm:ss \\U\\T\\C";
		}
	}
}
