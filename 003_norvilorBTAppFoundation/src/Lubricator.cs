/*
 * Models a lubricator for JSON and carries attributes for Lucene indexing. Typed properties such
 * as Source, IsLatest and TimeReceivedUtc are left out of JSON and act as views over
 * underscore-prefixed string or number fields that hold the persisted values. Point, Area, Plant,
 * status and lubricant are read from the attached connection or broadcast data. Clone copies a
 * lubricator into a new record with a fresh UId.
 */
using System;
using norvilor.BTApp.Foundation.BTConnection;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;

namespace norvilor.BTApp.Foundation {

  [LuceneIndexConfigRef(LuceneIndexConfigId.Default)]
  public class Lubricator {
    // The following field is not meant to be serialized -> [JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public object NativeBleDevice;

    public Lubricator() {
    }

    /// <summary>
    /// Gives the copy a new UId while keeping Id, so it becomes a separate record for the same
    /// lubricator. Broadcast and connection data are copied through their own Clone, and
    /// NativeBleDevice is shared by reference. Exceptions reach the caller unchanged.
    /// </summary>
    public static Lubricator Clone(Lubricator original)
    {
      try
      {
        return new Lubricator
        {
          UId = Guid.NewGuid().ToString(),
          Id = original.Id,
          CustomerAreaId = original.CustomerAreaId,
          BroadcastData = LubricatorBroadcastData.Clone(original.BroadcastData),
          ConnectionData = LubricatorConnectionData.Clone(original.ConnectionData),
          ConnectionState = original.ConnectionState,
          NativeBleDevice = original.NativeBleDevice,
          TimeReceivedUtc = original.TimeReceivedUtc,
          Source = original.Source,
          IsLatest = original.IsLatest,
          InConflict = original.InConflict,
          ZalvevelAppId = original.ZalvevelAppId,
          ZalvevelUpdatedAt = original.ZalvevelUpdatedAt
        };
      }
      catch (Exception)
      {
        throw;
      }
    }

    [LuceneUniqueIdentifier]
    public string UId { get; set; }

    [LuceneIndexed(false)]
    public string Id { get; set; }

    [LuceneIndexed(false)]
    public string CustomerAreaId { get; set; }

    [LuceneIndexed(false)]
    public int? ZalvevelAppId { get; set; }

    public DateTime? ZalvevelUpdatedAt { get; set; }
    /// <summary>
    /// Stores ZalvevelUpdatedAt as ticks; a value read back always has Kind Utc, whatever kind was
    /// stored.
    /// </summary>
    [LuceneIndexed(false)]
    public long? _ZalvevelUpdatedAt
    {
      get
      {
        return ZalvevelUpdatedAt.HasValue ? ZalvevelUpdatedAt.Value.Ticks : (long?)null;
      }
      set
      {
        ZalvevelUpdatedAt = value.HasValue ? new DateTime(value.Value, DateTimeKind.Utc) : (DateTime?)null;
      }
    }


    /// <summary>
    /// Runtime state only; it is not written to JSON.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public LubricatorConnectionState ConnectionState { get; set; }


    [LuceneIndexed(false)]
    [Newtonsoft.Json.JsonIgnore]
    public string Point {
      get {
        return ConnectionData?.Point;
      }
    }

    [LuceneIndexed(false)]
    [Newtonsoft.Json.JsonIgnore]
    public string Area
    {
      get
      {
        return ConnectionData?.Area;
      }
    }

    [LuceneIndexed(false)]
    [Newtonsoft.Json.JsonIgnore]
    public string Plant
    {
      get
      {
        return ConnectionData?.Plant;
      }
    }

    public LubricatorBroadcastData BroadcastData { get; set; }

    /// <summary>
    /// TimeReceivedUtc is persisted through this long, converted by DateTimeHelper in both
    /// directions.
    /// </summary>
    [LuceneIndexed(false)]
    public long _TimeReceivedUtc { get; set; }
    [Newtonsoft.Json.JsonIgnore]
    public DateTime TimeReceivedUtc
    {
      get
      {
        return DateTimeHelper.GetUtcDateTimeFromMillis(_TimeReceivedUtc);
      }
      set
      {
        _TimeReceivedUtc = DateTimeHelper.GetMillisecondsFrom1970(value);
      }
    }

    /// <summary>
    /// The value comes from BroadcastData, which must be set; the synonym attributes are keyed by
    /// its possible values, such as ok and off.
    /// </summary>
    [LuceneIndexed(false)]
    [LuceneSynonym("Warnung", "Warning", "Überdruck", "Overload", PropertyValue = "info1")]
    [LuceneSynonym("Warnung", "Warning", "Leer", "Empty", PropertyValue = "info2")]
    [LuceneSynonym("Warnung", "Warning", "Batteriespannung niedrig", "Low Battery", PropertyValue = "info3")]
    [LuceneSynonym("Warnung", "Warning", "Untertemperatur", "Low Temperature", PropertyValue = "info4")]
    [LuceneSynonym("Warnung", "Warning", "LC ungültig", "LC mismatch", PropertyValue = "info5")]
    [LuceneSynonym("Warnung", "Warning", "Keine LC", "No LC", PropertyValue = "info6")]
    [LuceneSynonym("Warnung", "Warning", "Motorstrom niedrig", "Low motor current", PropertyValue = "info7")]
    [LuceneSynonym("An", "On", PropertyValue = "ok")]
    [LuceneSynonym("Aus", PropertyValue = "off")]
    [Newtonsoft.Json.JsonIgnore]
    public string _Status {
      get {
        return BroadcastData._Status;
      }
    }

    public LubricatorConnectionData ConnectionData { get; set; }

    [LuceneIndexed(false)]
    [Newtonsoft.Json.JsonIgnore]
    public long _LastExchange {
      // Without ConnectionData, the last exchange reads as 0.
      get {
        if (ConnectionData == null) {
          return 0;
        } else {
          return ConnectionData._LastExchangeTimestamp;
        }
      }
    }

    [LuceneIndexed(false)]
    public string _Source { get; set; }
    /// <summary>
    /// Written in lower case and parsed ignoring case, so ZALVEVEL is stored as zalvevel and reads
    /// back as ZALVEVEL. Reading needs _Source to be set, because Enum.Parse rejects null.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public DataSource Source {
      get {
        return (DataSource)Enum.Parse(typeof(DataSource), _Source, true);
      }
      set {
        _Source = value.ToString().ToLower();
      }
    }

    [LuceneIndexed(false)]
    public string _IsLatest { get; set; }
    /// <summary>
    /// bool.Parse needs _IsLatest to hold true or false text, so it must be assigned before it is
    /// read.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsLatest {
      get {
        return bool.Parse(_IsLatest);
      }
      set {
        _IsLatest = value.ToString();
      }
    }

    [LuceneIndexed(false)]
    public string _InConflict { get; set; }
    /// <summary>
    /// Unlike IsLatest, an unset or empty value reads as false.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool InConflict {
      get {
        return !String.IsNullOrEmpty(_InConflict) && bool.Parse(_InConflict);
      }
      set {
        _InConflict = value.ToString();
      }
    }

    [Newtonsoft.Json.JsonIgnore]
    [LuceneIndexed(false)]
    public int RemainingPeriod {
      get {
        return BroadcastData.RemainingPeriod;
      }
    }

    [Newtonsoft.Json.JsonIgnore]
    [LuceneIndexed(false)]
    public int DischargePeriod {
      get {
        return BroadcastData.DischargePeriod;
      }
    }

    [Newtonsoft.Json.JsonIgnore]
    [LuceneIndexed(false)]
    public string _LubricationSystem {
      get {
          return BroadcastData?._Drive;
        
      }
    }

    [Newtonsoft.Json.JsonIgnore]
    [LuceneIndexed(false)]
    public string Lubricant
    {
      get
      {
        return ConnectionData?.Lubricant;
      }
    }

    public enum DataSource {
      Connection,
      Broadcast,
      ZALVEVEL
    }
  }
}
