/*
 * Describes one user application as exchanged with the API: catalogue references by id, placement
 * text, device readings and timestamps. It serves as the request shape in
 * UserApplicationUpdateResult and as the base of ResolvedUserApplication, which adds
 * server-assigned fields.
 */
using System;
using System.ComponentModel;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Converters;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
	public class UserApplication : ZalvevelModel
	{
		[JsonProperty ("account_id")]
		public string AccountId { get; set; }

		[JsonProperty ("productfamily_id")]
		public int ProductFamilyId { get; set; }

		[JsonProperty ("driveunit_id")]
		public int DriveUnitId { get; set; }

		[JsonProperty ("volume_id")]
		public int VolumeId { get; set; }

		/// <summary>
		/// NullValueHandling.Include writes custom_type as JSON null when unset, even if the
		/// serializer omits nulls elsewhere.
		/// </summary>
		[JsonProperty ("custom_type", NullValueHandling = NullValueHandling.Include)]
		public string CustomType { get; set; }

		[JsonProperty ("period_id")]
		public int PeriodId { get; set; }

		[JsonProperty ("dispense_time")]
		public int DispenseTime { get; set; }

		[JsonProperty ("pm_application_id")]
		public int? PmApplicationId { get; set; }

		/// <summary>
		/// DefaultValue only affects serializer settings that honour default values; it does not
		/// initialize the property, which starts at 0.
		/// </summary>
		[JsonProperty ("amount")]
		[DefaultValue (1)]
		public int Amount { get; set; }

		[JsonProperty ("last_exchange")]
		public DateTime? LastExchange { get; set; }

		[JsonProperty ("plant")]
		public string Plant { get; set; }

		[JsonProperty ("area")]
		public string Area { get; set; }

		[JsonProperty ("point")]
		public string Point { get; set; }

		[JsonProperty ("lubricant")]
		public string Lubricant { get; set; }

		[JsonProperty ("mac_addr")]
		public string MacAddress { get; set; }

		[JsonProperty ("device_state")]
		public string DeviceState { get; set; }

		[JsonProperty ("batt_level")]
		public int? BatteryLevel { get; set; }

		[JsonProperty ("connect_next_exchange")]
		public DateTime? ConnectNextExchange { get; set; }

		[JsonProperty ("updated_at")]
		public DateTime? UpdatedAt { get; set; }

		/// <summary>
		/// Uses the format from ZalvevelApiDefaults instead of the serializer's date handling,
		/// unlike the other DateTime properties here.
		/// </summary>
		[JsonProperty ("connect_ts")]
		[JsonConverter (typeof (ZalvevelDateTimeWithUsConverter))]
		public DateTime? LastConnection { get; set; }

		/// <summary>
		/// Written as null when there is no reading, so this field is always present in serialized
		/// JSON.
		/// </summary>
		[JsonProperty ("temp_act", NullValueHandling = NullValueHandling.Include)]
		public decimal? ActualTemperature { get; set; }

		[JsonProperty ("temp_min")]
		public decimal? MinimumTemperature { get; set; }

		[JsonProperty ("temp_max")]
		public decimal? MaximumTemperature { get; set; }

		[JsonProperty ("sw_version")]
		public string SoftwareVersion { get; set; }

		[JsonProperty ("overall_dispense")]
		public decimal? OverallDispense { get; set; }

		[JsonProperty ("purge_count")]
		public int? PurgeCount { get; set; }

		[JsonProperty ("fill_level")]
		public decimal? FillLevel { get; set; }
	}
}
