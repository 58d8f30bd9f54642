/*
 * Carries login credentials; Required.Always makes Json.NET reject a missing or null user name or
 * password.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class LoginRequest
	{
		[JsonProperty ("username", Required = Required.Always)]
		public string UserName { get; set; }

		[JsonProperty ("password", Required = Required.Always)]
		public string Password { get; set; }
	}
}
