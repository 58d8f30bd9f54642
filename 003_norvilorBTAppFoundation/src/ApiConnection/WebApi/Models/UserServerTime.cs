/*
 * Holds the server clock value, parsed from invariant text with a UTC suffix and returned as a UTC
 * DateTime.
 */
using System;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class UserServerTime
	{
		[JsonProperty ("servertime")]
		[JsonConverter (typeof (ZalvevelDaldeliaDateTimeConverter))]
		public DateTime ServerTime { get; set; }
	}
}
