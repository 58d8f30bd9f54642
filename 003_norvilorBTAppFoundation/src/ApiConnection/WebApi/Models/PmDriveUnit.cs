/*
 * Maps a drive unit record holding its id, product number and description.
 */
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmDriveUnit : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("product_num")]
		public int ProductNum { get; set; }

		[JsonProperty ("description")]
		public string Description { get; set; }
	}
}
