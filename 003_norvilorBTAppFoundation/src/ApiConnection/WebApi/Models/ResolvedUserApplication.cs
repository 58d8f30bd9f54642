/*
 * Extends UserApplication with fields the server returns: an id, serial and tag identifiers,
 * location, timestamps, a conflict flag, history text and an optional image. Every added
 * value-type property except Id is nullable, so JSON nulls in those fields deserialize without
 * error. The image field is a data URI that DataUriConverter decodes to bytes.
 */
using System;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class ResolvedUserApplication : UserApplication
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("ser_no")]
		public string SerialNumber { get; set; }

		[JsonProperty ("tag_uid")]
		public string TagUid { get; set; }

		[JsonProperty ("abas_num")]
		public int? AbasNum { get; set; }

		[JsonProperty ("activated_at")]
		public DateTime? ActivatedAt { get; set; }

		[JsonProperty ("comment")]
		public string Comment { get; set; }

		[JsonProperty ("hist")]
		public string Hist { get; set; }

		[JsonProperty ("has_conflict")]
		public bool? HasConflict { get; set; }

		[JsonProperty ("next_exchange")]
		public DateTime? NextExchange { get; set; }

		[JsonProperty ("latitude")]
		public decimal? Latitude { get; set; }

		[JsonProperty ("longitude")]
		public decimal? Longitude { get; set; }

		[JsonProperty ("altitude")]
		public decimal? Altitude { get; set; }

		[JsonProperty ("created_at")]
		public DateTime? CreatedAt { get; set; }

		[JsonProperty ("img_data")]
		[JsonConverter (typeof (DataUriConverter))]
		public byte[] ImageData { get; set; }
	}
}
