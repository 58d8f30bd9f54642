/*
 * Maps a user account with id, name, an optional customer number and country. The warning,
 * permission and reminder fields are read as plain integers under their UNK_ names.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class UserAccount : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("name")]
		public string Name { get; set; }

		[JsonProperty ("cust_no")]
		public int? CustomerId { get; set; }

		[JsonProperty ("warning")]
		public int UNK_Warning { get; set; }

		[JsonProperty ("permission")]
		public int UNK_Permission { get; set; }

		[JsonProperty ("reminder")]
		public int UNK_Reminder { get; set; }

		[JsonProperty ("country")]
		public string Country { get; set; }
	}
}
