/*
 * Maps a lubricant catalogue record from JSON: identifiers, physical properties such as density,
 * viscosity and temperature limits, flags for activity and application kinds, text fields and
 * timestamps. The decimal, bool and DateTime properties are non-nullable, so an absent field
 * leaves the type's default while an explicit JSON null fails deserialization.
 */
using System;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class PmLubricant : ZalvevelModel
	{
		[JsonProperty ("id")]
		public int Id { get; set; }

		[JsonProperty ("abas_num")]
		public int AbasNum { get; set; }

		[JsonProperty ("description")]
		public string Description { get; set; }

		[JsonProperty ("manufacturer")]
		public string Manufacturer { get; set; }

		[JsonProperty ("active")]
		public bool Active { get; set; }

		[JsonProperty ("standard")]
		public bool Standard { get; set; }

		[JsonProperty ("identification")]
		public string Identification { get; set; }

		[JsonProperty ("nlgi_class")]
		public string NlgiClass { get; set; }

		[JsonProperty ("density")]
		public decimal Density { get; set; }

		[JsonProperty ("thickener")]
		public string Thickener { get; set; }

		[JsonProperty ("baseoil")]
		public string BaseOil { get; set; }

		[JsonProperty ("temp_min")]
		public decimal MinTemperature { get; set; }

		[JsonProperty ("temp_max")]
		public decimal MaxTemperature { get; set; }

		[JsonProperty ("viscosity")]
		public decimal Viscosity { get; set; }

		[JsonProperty ("exclusive")]
		public bool Exclusive { get; set; }

		/// <summary>
		/// Each app_ flag is an independent boolean, so several application kinds may be true at
		/// once.
		/// </summary>
		[JsonProperty ("app_elmotor")]
		public bool AppElmotor { get; set; }

		[JsonProperty ("app_conveyor")]
		public bool AppConveyor { get; set; }

		[JsonProperty ("app_pump")]
		public bool AppPump { get; set; }

		[JsonProperty ("app_blower")]
		public bool AppBlower { get; set; }

		/// <summary>
		/// No converter attribute is applied, so these dates follow the serializer's own date
		/// settings.
		/// </summary>
		[JsonProperty ("created_at")]
		public DateTime CreatedAt { get; set; }

		[JsonProperty ("updated_at")]
		public DateTime UpdatedAt { get; set; }

		[JsonProperty ("tds")]
		public string Tds { get; set; }

		[JsonProperty ("charact")]
		public string Charact { get; set; }
	}
}
