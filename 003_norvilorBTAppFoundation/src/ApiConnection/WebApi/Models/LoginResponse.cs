/*
 * Holds the API key returned by login plus the "system" flag.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class LoginResponse : ZalvevelModel
	{
		[JsonProperty ("apikey")]
		public string ApiKey { get; set; }

		[JsonProperty ("system")]
		public bool IsSystem { get; set; }
	}
}
