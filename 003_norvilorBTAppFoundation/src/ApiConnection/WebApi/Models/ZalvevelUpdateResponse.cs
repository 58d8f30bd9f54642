using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class ZalvevelUpdateResponse<T> : ZalvevelModel where T : class
	{
		/// <summary>
		/// A single result; ZalvevelMultiUpdateResponse holds a map of these.
		/// </summary>
		[JsonProperty ("data")]
		public ZalvevelUpdateResult<T> Data { get; set; }
	}
}
