/*
 * Maps an API error body holding a numeric code and a message.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class ErrorResponse
	{
		[JsonProperty ("code")]
		public int Code { get; set; }

		[JsonProperty ("message")]
		public string Message { get; set; }
	}
}
