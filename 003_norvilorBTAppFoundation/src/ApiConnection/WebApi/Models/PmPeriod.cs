/*
 * Maps a period record whose JSON "period" value binds to the integer Days property, alongside id
 * and description.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmPeriod : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("period")]
		public int Days { get; set; }

		[JsonProperty ("description")]
		public string Description { get; set; }
	}
}
