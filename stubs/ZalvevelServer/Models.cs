// Stand-in for the Zalvevel web API: the records it holds, under the JSON names the app uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvevel.Server
{
    /// <summary>
    /// The content of the seed file: who may log in, the customers and their accounts (areas), the
    /// master data, and the user applications that exist before the first request.
    /// </summary>
    public class SeedData
    {
        [JsonPropertyName("users")]
        public List<SeedUser> Users { get; set; } = new List<SeedUser>();

        [JsonPropertyName("customers")]
        public List<SeedCustomer> Customers { get; set; } = new List<SeedCustomer>();

        [JsonPropertyName("accounts")]
        public List<SeedAccount> Accounts { get; set; } = new List<SeedAccount>();

        [JsonPropertyName("productfamilies")]
        public List<SeedProductFamily> ProductFamilies { get; set; } = new List<SeedProductFamily>();

        [JsonPropertyName("driveunits")]
        public List<SeedDriveUnit> DriveUnits { get; set; } = new List<SeedDriveUnit>();

        [JsonPropertyName("periods")]
        public List<SeedPeriod> Periods { get; set; } = new List<SeedPeriod>();

        [JsonPropertyName("volumes")]
        public List<SeedVolume> Volumes { get; set; } = new List<SeedVolume>();

        [JsonPropertyName("user_apps")]
        public List<StoredUserApplication> UserApplications { get; set; } = new List<StoredUserApplication>();
    }

    public class SeedUser
    {
        [JsonPropertyName("username")]
        public string UserName { get; set; }

        [JsonPropertyName("password")]
        public string Password { get; set; }

        [JsonPropertyName("account_ids")]
        public List<int> AccountIds { get; set; } = new List<int>();
    }

    public class SeedCustomer
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("company")]
        public string Company { get; set; }
    }

    public class SeedAccount
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("customer_id")]
        public int CustomerId { get; set; }
    }

    /// <summary>
    /// A product family with its image (a data URI) and the ids of the drive units, periods and
    /// volumes it comes with; the three relation lists are built from these ids.
    /// </summary>
    public class SeedProductFamily
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("abas_num")]
        public int AbasNum { get; set; }

        [JsonPropertyName("lc_unit")]
        public string LcUnit { get; set; }

        [JsonPropertyName("image")]
        public string Image { get; set; }

        [JsonPropertyName("driveunit_ids")]
        public List<int> DriveUnitIds { get; set; } = new List<int>();

        [JsonPropertyName("period_ids")]
        public List<int> PeriodIds { get; set; } = new List<int>();

        [JsonPropertyName("volume_ids")]
        public List<int> VolumeIds { get; set; } = new List<int>();
    }

    public class SeedDriveUnit
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("product_num")]
        public int ProductNum { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }
    }

    public class SeedPeriod
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        /// <summary>
        /// The length of the period in days.
        /// </summary>
        [JsonPropertyName("period")]
        public int Days { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }
    }

    public class SeedVolume
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("volume")]
        public int Milliliters { get; set; }
    }

    /// <summary>
    /// The fields of a user application that the app sends (PUT user/app).
    /// </summary>
    public class SentUserApplication
    {
        [JsonPropertyName("account_id")]
        public string AccountId { get; set; }

        [JsonPropertyName("productfamily_id")]
        public int ProductFamilyId { get; set; }

        [JsonPropertyName("driveunit_id")]
        public int DriveUnitId { get; set; }

        [JsonPropertyName("volume_id")]
        public int VolumeId { get; set; }

        [JsonPropertyName("custom_type")]
        public string CustomType { get; set; }

        [JsonPropertyName("period_id")]
        public int PeriodId { get; set; }

        [JsonPropertyName("dispense_time")]
        public int DispenseTime { get; set; }

        [JsonPropertyName("pm_application_id")]
        public int? PmApplicationId { get; set; }

        [JsonPropertyName("amount")]
        public int Amount { get; set; }

        [JsonPropertyName("last_exchange")]
        public DateTime? LastExchange { get; set; }

        [JsonPropertyName("plant")]
        public string Plant { get; set; }

        [JsonPropertyName("area")]
        public string Area { get; set; }

        [JsonPropertyName("point")]
        public string Point { get; set; }

        [JsonPropertyName("lubricant")]
        public string Lubricant { get; set; }

        [JsonPropertyName("mac_addr")]
        public string MacAddress { get; set; }

        [JsonPropertyName("device_state")]
        public string DeviceState { get; set; }

        [JsonPropertyName("batt_level")]
        public int? BatteryLevel { get; set; }

        [JsonPropertyName("connect_next_exchange")]
        public DateTime? ConnectNextExchange { get; set; }

        /// <summary>
        /// Sent by the app as the last server version it knows; the server keeps its own.
        /// </summary>
        [JsonPropertyName("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        [JsonPropertyName("connect_ts")]
        [JsonConverter(typeof(ServerDateTimeWithUsConverter))]
        public DateTime? LastConnection { get; set; }

        [JsonPropertyName("temp_act")]
        public decimal? ActualTemperature { get; set; }

        [JsonPropertyName("temp_min")]
        public decimal? MinimumTemperature { get; set; }

        [JsonPropertyName("temp_max")]
        public decimal? MaximumTemperature { get; set; }

        [JsonPropertyName("sw_version")]
        public string SoftwareVersion { get; set; }

        [JsonPropertyName("overall_dispense")]
        public decimal? OverallDispense { get; set; }

        [JsonPropertyName("purge_count")]
        public int? PurgeCount { get; set; }

        [JsonPropertyName("fill_level")]
        public decimal? FillLevel { get; set; }
    }

    /// <summary>
    /// A user application as the server holds and returns it: the sent fields plus the ones the
    /// server sets.
    /// </summary>
    public class StoredUserApplication : SentUserApplication
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("ser_no")]
        public string SerialNumber { get; set; }

        [JsonPropertyName("tag_uid")]
        public string TagUid { get; set; }

        [JsonPropertyName("abas_num")]
        public int? AbasNum { get; set; }

        [JsonPropertyName("activated_at")]
        public DateTime? ActivatedAt { get; set; }

        [JsonPropertyName("comment")]
        public string Comment { get; set; }

        [JsonPropertyName("hist")]
        public string Hist { get; set; }

        [JsonPropertyName("has_conflict")]
        public bool? HasConflict { get; set; }

        [JsonPropertyName("next_exchange")]
        public DateTime? NextExchange { get; set; }

        [JsonPropertyName("latitude")]
        public decimal? Latitude { get; set; }

        [JsonPropertyName("longitude")]
        public decimal? Longitude { get; set; }

        [JsonPropertyName("altitude")]
        public decimal? Altitude { get; set; }

        [JsonPropertyName("created_at")]
        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// The application's picture as a data URI; sent only when img_data=TRUE is asked for.
        /// </summary>
        [JsonPropertyName("img_data")]
        public string ImageData { get; set; }

        /// <summary>
        /// A detached copy, with or without the picture.
        /// </summary>
        public StoredUserApplication Copy(bool withImage)
        {
            var copy = (StoredUserApplication)MemberwiseClone();
            if (!withImage)
            {
                copy.ImageData = null;
            }
            return copy;
        }
    }

    /// <summary>
    /// The result for one record of PUT user/app and for PUT user/app/merge. Saved is null when
    /// the record was not stored.
    /// </summary>
    public class UpdateResult
    {
        [JsonPropertyName("saved")]
        public StoredUserApplication Saved { get; set; }

        [JsonPropertyName("conflict")]
        public string Conflict { get; set; } = "NONE";

        [JsonPropertyName("db_error")]
        public string DatabaseError { get; set; }

        [JsonPropertyName("Invalid input")]
        public Dictionary<string, string> InvalidInput { get; set; }
    }

    /// <summary>
    /// Dates travel as "yyyy-MM-dd HH:mm:ss" in UTC. Reading also takes a fraction of a second and
    /// the ISO form with "T".
    /// </summary>
    public class ServerDateTimeConverter : JsonConverter<DateTime?>
    {
        public const string DateTimeFormat = "yyyy'-'MM'-'dd' 'HH':'mm':'ss";

        private static readonly string[] ReadFormats =
        {
            DateTimeFormat,
            "yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'FFFFFFF",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'FFFFFFFK",
            "yyyy'-'MM'-'dd'T'HH':'mm':'ssK"
        };

        private readonly string writeFormat;

        public ServerDateTimeConverter() : this(DateTimeFormat)
        {
        }

        protected ServerDateTimeConverter(string writeFormat)
        {
            this.writeFormat = writeFormat;
        }

        /// <summary>
        /// Null when the text is none of the read formats.
        /// </summary>
        public static DateTime? Parse(string text)
        {
            return DateTime.TryParseExact(text, ReadFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? value : null;
        }

        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            if (reader.TokenType != JsonTokenType.String)
            {
                throw new JsonException("Expected a date string.");
            }
            return Parse(reader.GetString()) ?? throw new JsonException("Not a date in the format yyyy-MM-dd HH:mm:ss.");
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // Values without a kind are taken as UTC already.
            DateTime utc = value.Value.Kind == DateTimeKind.Local ? value.Value.ToUniversalTime() : value.Value;
            writer.WriteStringValue(utc.ToString(writeFormat, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// connect_ts carries six digits of fractions of a second.
    /// </summary>
    public class ServerDateTimeWithUsConverter : ServerDateTimeConverter
    {
        public ServerDateTimeWithUsConverter() : base("yyyy'-'MM'-'dd' 'HH':'mm':'ss'.'ffffff")
        {
        }
    }
}
