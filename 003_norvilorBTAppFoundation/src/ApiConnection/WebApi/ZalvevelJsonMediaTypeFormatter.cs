using Newtonsoft.Json;
using System.Globalization;
using System.Net.Http.Formatting;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public class ZalvevelJsonMediaTypeFormatter : JsonMediaTypeFormatter
    {
        public ZalvevelJsonMediaTypeFormatter()
        {
            // These settings use the invariant culture, leave out null values, and write and parse
            // dates as UTC in ZalvevelApiDefaults.DateTimeFormat, which has no fraction of a second.
            SerializerSettings = new JsonSerializerSettings
            {
                Culture = CultureInfo.InvariantCulture,
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = ZalvevelApiDefaults.DateTimeFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                DateParseHandling = DateParseHandling.DateTime,
                Formatting = Formatting.None
            };
        }
    }
}
