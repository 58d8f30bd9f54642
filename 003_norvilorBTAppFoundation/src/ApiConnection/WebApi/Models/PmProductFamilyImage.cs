/*
 * Maps a stored image by id, with its img_data data URI decoded to bytes by DataUriConverter.
 */
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmProductFamilyImage : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("img_data")]
		[JsonConverter (typeof (DataUriConverter))]
		public byte[] Image { get; set; }
	}
}
