/*
 * Generic API envelope carrying optional paging counts, a typed data payload and an error kept as
 * raw JSON text. LinkHeaderValues is ignored by JSON, so it has to be set apart from deserializing
 * the body.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Headers;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class ZalvevelResponse<TData> : ZalvevelModel, IProvideLinks where TData : class
	{
		[JsonProperty ("ResultsInPage")]
		public int? ResultsInPage { get; set; }

		[JsonProperty ("ResultsTotal")]
		public int? ResultsTotal { get; set; }

		[JsonProperty ("data")]
		public TData Data { get; set; }

		[JsonProperty ("error")]
		public JRaw Error { get; set; }

		[JsonIgnore]
		public LinkHeaderValue[] LinkHeaderValues { get; set; }
	}
}
