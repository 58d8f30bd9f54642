// Stand-in for the Zalvevel web API: what the server holds (seed data, API keys, user
// applications) and the rules by which it changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalvevel.Server
{
    /// <summary>
    /// The server's state. Users, customers, accounts and master data come from the seed; API keys
    /// and user applications change with the requests. All members are safe to call from several
    /// threads.
    /// </summary>
    public class ZalvevelStore
    {
        public static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            Converters = { new ServerDateTimeConverter() }
        };

        // The fields the app sends; updated_at is the server's own and is left out.
        private static readonly PropertyInfo[] SentFields = typeof(SentUserApplication).GetProperties()
            .Where(property => property.Name != nameof(SentUserApplication.UpdatedAt)).ToArray();

        private readonly object sync = new object();
        private readonly Dictionary<string, SeedUser> apiKeys = new Dictionary<string, SeedUser>(StringComparer.Ordinal);
        private readonly List<StoredUserApplication> userApplications;
        private int nextApplicationId;

        public ZalvevelStore(SeedData data)
        {
            Data = data ?? throw new ArgumentNullException(nameof(data));
            userApplications = data.UserApplications.Select(application => application.Copy(true)).ToList();
            userApplications.ForEach(Resolve);
            nextApplicationId = userApplications.Select(application => application.Id).DefaultIfEmpty(0).Max() + 1;
        }

        public static ZalvevelStore Load(string path)
        {
            return new ZalvevelStore(JsonSerializer.Deserialize<SeedData>(File.ReadAllText(path), JsonOptions));
        }

        public SeedData Data { get; }

        /// <summary>
        /// Copies of all stored user applications, with pictures, ordered by id.
        /// </summary>
        public StoredUserApplication[] UserApplications
        {
            get
            {
                lock (sync)
                {
                    return userApplications.OrderBy(application => application.Id).Select(application => application.Copy(true)).ToArray();
                }
            }
        }

        /// <summary>
        /// The live API keys.
        /// </summary>
        public string[] ApiKeys
        {
            get
            {
                lock (sync)
                {
                    return apiKeys.Keys.ToArray();
                }
            }
        }

        /// <summary>
        /// The current time in UTC, to the second, as the server stamps and reports it.
        /// </summary>
        public static DateTime Now()
        {
            DateTime now = DateTime.UtcNow;
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        /// <summary>
        /// A new API key for the user, or null when the name (any case) and password match no user.
        /// </summary>
        public string Login(string userName, string password)
        {
            SeedUser user = Data.Users.FirstOrDefault(candidate =>
                string.Equals(candidate.UserName, userName, StringComparison.OrdinalIgnoreCase) && candidate.Password == password);
            if (user == null)
            {
                return null;
            }

            string apiKey = Guid.NewGuid().ToString("N");
            lock (sync)
            {
                apiKeys[apiKey] = user;
            }
            return apiKey;
        }

        /// <summary>
        /// Drops the key; false when it was not live.
        /// </summary>
        public bool Logout(string apiKey)
        {
            lock (sync)
            {
                return apiKey != null && apiKeys.Remove(apiKey);
            }
        }

        /// <summary>
        /// The user of a live key, else null.
        /// </summary>
        public SeedUser FindUser(string apiKey)
        {
            lock (sync)
            {
                return apiKey != null && apiKeys.TryGetValue(apiKey, out SeedUser user) ? user : null;
            }
        }

        public SeedAccount[] GetAccounts(SeedUser user)
        {
            return Data.Accounts.Where(account => user.AccountIds.Contains(account.Id)).OrderBy(account => account.Id).ToArray();
        }

        /// <summary>
        /// The customers that own at least one of the user's accounts.
        /// </summary>
        public SeedCustomer[] GetCustomers(SeedUser user)
        {
            int[] customerIds = GetAccounts(user).Select(account => account.CustomerId).ToArray();
            return Data.Customers.Where(customer => customerIds.Contains(customer.Id)).OrderBy(customer => customer.Id).ToArray();
        }

        /// <summary>
        /// The user's applications, ordered by id. Each filter applies when it is given: the id,
        /// the MAC address (any case), the account (one of the user's, else nothing), changed at or
        /// after a time, with (true) or without (false) a MAC address.
        /// </summary>
        public StoredUserApplication[] FindUserApplications(SeedUser user, int? id, string macAddress, string accountId,
            DateTime? updatedSince, bool? bluetooth, bool withImage)
        {
            lock (sync)
            {
                return userApplications
                    .Where(application => OwnsAccount(user, application.AccountId))
                    .Where(application => id == null || application.Id == id)
                    .Where(application => macAddress == null || string.Equals(application.MacAddress, macAddress, StringComparison.OrdinalIgnoreCase))
                    .Where(application => accountId == null || application.AccountId == accountId)
                    .Where(application => updatedSince == null || application.UpdatedAt >= updatedSince)
                    .Where(application => bluetooth == null || bluetooth == !string.IsNullOrEmpty(application.MacAddress))
                    .OrderBy(application => application.Id)
                    .Select(application => application.Copy(withImage))
                    .ToArray();
            }
        }

        /// <summary>
        /// Stores one record of PUT user/app: a new MAC address (any case) among the user's
        /// applications makes a new application, a known one is updated. A record whose updated_at
        /// is older than the stored one is a conflict: its fields are not taken and the stored one
        /// is marked has_conflict; updated_at moves only when something changed.
        /// </summary>
        public UpdateResult Save(SeedUser user, JsonElement record)
        {
            SentUserApplication sent;
            try
            {
                sent = record.Deserialize<SentUserApplication>(JsonOptions);
            }
            catch (JsonException ex)
            {
                return Rejected(FieldName(ex.Path), ex.Message);
            }
            if (sent == null)
            {
                return Rejected("record", "Expected an object.");
            }

            Dictionary<string, string> invalid = Validate(user, sent);
            if (invalid.Count > 0)
            {
                return new UpdateResult { InvalidInput = invalid };
            }

            lock (sync)
            {
                DateTime now = Now();
                StoredUserApplication stored = userApplications.FirstOrDefault(application => OwnsAccount(user, application.AccountId)
                    && string.Equals(application.MacAddress, sent.MacAddress, StringComparison.OrdinalIgnoreCase));
                if (stored == null)
                {
                    stored = new StoredUserApplication { Id = nextApplicationId++, CreatedAt = now, UpdatedAt = now, HasConflict = false };
                    CopySentFields(sent, stored);
                    userApplications.Add(stored);
                }
                else if (sent.UpdatedAt < stored.UpdatedAt)
                {
                    stored.HasConflict = true;
                    stored.UpdatedAt = now;
                    return new UpdateResult { Saved = stored.Copy(false), Conflict = "UPDATED" };
                }
                else if (SentFields.Any(field => !Equals(field.GetValue(sent), field.GetValue(stored))))
                {
                    CopySentFields(sent, stored);
                    stored.UpdatedAt = now;
                }
                Resolve(stored);
                return new UpdateResult { Saved = stored.Copy(false) };
            }
        }

        /// <summary>
        /// PUT user/app/merge: the source (without MAC address) takes the target's MAC address and
        /// the target is removed.
        /// </summary>
        public UpdateResult Merge(SeedUser user, int targetId, int sourceId)
        {
            lock (sync)
            {
                StoredUserApplication target = userApplications.FirstOrDefault(application => application.Id == targetId && OwnsAccount(user, application.AccountId));
                StoredUserApplication source = userApplications.FirstOrDefault(application => application.Id == sourceId && OwnsAccount(user, application.AccountId));
                if (target == null)
                {
                    return Rejected("app_id_target", $"Unknown application {targetId}.");
                }
                if (source == null || source == target)
                {
                    return Rejected("app_id_source", $"Unknown application {sourceId}.");
                }
                if (!string.IsNullOrEmpty(source.MacAddress))
                {
                    return Rejected("app_id_source", $"Application {sourceId} already has the MAC address {source.MacAddress}.");
                }

                source.MacAddress = target.MacAddress;
                source.UpdatedAt = Now();
                userApplications.Remove(target);
                return new UpdateResult { Saved = source.Copy(false) };
            }
        }

        private static UpdateResult Rejected(string field, string message)
        {
            return new UpdateResult { InvalidInput = new Dictionary<string, string> { [field] = message } };
        }

        // "$.last_exchange" gives "last_exchange"; a record that is no object gives "record".
        private static string FieldName(string path)
        {
            return string.IsNullOrEmpty(path) || path == "$" ? "record" : path.TrimStart('$', '.');
        }

        private static void CopySentFields(SentUserApplication from, SentUserApplication to)
        {
            foreach (PropertyInfo field in SentFields)
            {
                field.SetValue(to, field.GetValue(from));
            }
        }

        private static bool OwnsAccount(SeedUser user, string accountId)
        {
            return int.TryParse(accountId, out int id) && user.AccountIds.Contains(id);
        }

        /// <summary>
        /// The account must be the user's, and the drive unit, volume and period must belong to
        /// the product family.
        /// </summary>
        private Dictionary<string, string> Validate(SeedUser user, SentUserApplication sent)
        {
            var invalid = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(sent.MacAddress))
            {
                invalid["mac_addr"] = "Required.";
            }
            if (!OwnsAccount(user, sent.AccountId))
            {
                invalid["account_id"] = $"Account \"{sent.AccountId}\" is not one of the user's accounts.";
            }

            SeedProductFamily family = Data.ProductFamilies.FirstOrDefault(candidate => candidate.Id == sent.ProductFamilyId);
            if (family == null)
            {
                invalid["productfamily_id"] = $"Unknown product family {sent.ProductFamilyId}.";
                return invalid;
            }
            if (!family.DriveUnitIds.Contains(sent.DriveUnitId))
            {
                invalid["driveunit_id"] = $"Drive unit {sent.DriveUnitId} is not one of product family {family.Id}.";
            }
            if (!family.VolumeIds.Contains(sent.VolumeId))
            {
                invalid["volume_id"] = $"Volume {sent.VolumeId} is not one of product family {family.Id}.";
            }
            if (!family.PeriodIds.Contains(sent.PeriodId))
            {
                invalid["period_id"] = $"Period {sent.PeriodId} is not one of product family {family.Id}.";
            }
            return invalid;
        }

        /// <summary>
        /// Sets the fields the server derives: abas_num from the product family, next_exchange
        /// from the last exchange and the period.
        /// </summary>
        private void Resolve(StoredUserApplication application)
        {
            application.AbasNum = Data.ProductFamilies.FirstOrDefault(family => family.Id == application.ProductFamilyId)?.AbasNum;
            SeedPeriod period = Data.Periods.FirstOrDefault(candidate => candidate.Id == application.PeriodId);
            application.NextExchange = period == null ? null : application.LastExchange?.AddDays(period.Days);
        }
    }
}
