/*
 * Reads and writes DateTime values using the format string
 * ZalvevelApiDefaults.DateTimeWithUsFormat, keeping IsoDateTimeConverter defaults otherwise.
 */
using Newtonsoft.Json.Converters;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters
{
	public class ZalvevelDateTimeWithUsConverter : IsoDateTimeConverter
	{
		public ZalvevelDateTimeWithUsConverter ()
		{
			DateTimeFormat = ZalvevelApiDefaults.DateTimeWithUsFormat;
		}
	}
}
