/*
 * Batch update response: a count of processed records and per-record results keyed by integer,
 * each shaped as ZalvevelUpdateResult.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class ZalvevelMultiUpdateResponse<T> : ZalvevelModel where T : class
	{
		[JsonProperty ("Records processed")]
		public int RecordsProcessed { get; set; }

		[JsonProperty ("data")]
		public Dictionary<int, ZalvevelUpdateResult<T>> Data { get; set; }
	}
}
