/*
 * Maps a product family record; its thumbnail arrives as a base64 data URI string, which
 * DataUriConverter turns into raw bytes, or into null when the field is null or empty.
 */
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmProductFamily : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("description")]
		public string Description { get; set; }

		[JsonProperty ("abas_num")]
		public int AbasNum { get; set; }

		[JsonProperty ("lc_unit")]
		public string LcUnit { get; set; }

		[JsonProperty ("img_thumb")]
		[JsonConverter (typeof (DataUriConverter))]
		public byte[] ImageThumbnail { get; set; }
	}
}
