/*
 * Outcome of saving one record: the saved object, a conflict string, a database error, or
 * invalid-input messages keyed by string.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class ZalvevelUpdateResult<T> : ZalvevelModel where T : class
	{
		[JsonProperty ("saved")]
		public T Saved { get; set; }

		[JsonProperty ("conflict")]
		public string Conflict { get; set; }

		[JsonProperty ("db_error")]
		public string DatabaseError { get; set; }

		[JsonProperty ("Invalid input")]
		public Dictionary<string, string> InvalidInput { get; set; }
	}
}
