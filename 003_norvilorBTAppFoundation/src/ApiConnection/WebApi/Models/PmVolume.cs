/*
 * Maps a volume record: an id and an integer volume value.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmVolume : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("volume")]
		public int Volume { get; set; }
	}
}
