/*
 * Keeps lubricator records in a Lucene index and serves them through one shared instance. Two
 * in-memory caches sit beside the index: lubricators by Id, and a case-insensitive tree of
 * customer area, plant, area and point used for location lookups. Reads check the Id cache first
 * and fall back to index queries, and latest-only results refresh the cached entries. Each write
 * stores the new version with IsLatest true and the previous one with IsLatest false, then updates
 * both caches and raises LubricatorChanged. Writes are serialized on lubricatorAccessLock, and
 * cacheSyncRoot guards the shared caches.
 */
using Oblanor.Storage.Index.Api;
using norvilor.BTApp.Foundation.DataStorage;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace norvilor.BTApp.Foundation.Models
{
    public class LubricatorAccess
    {
        /// <summary>
        /// Location tree built once by InitPapCache during construction and then changed in place
        /// by every write. After construction it is read and written only under cacheSyncRoot.
        /// </summary>
        private LubricatorAccess.PAPCache plantAreaPointCache;
        public static LubricatorAccess Shared { get; private set; }

        /// <summary>
        /// Runs on first use of the type, so the first access to Shared pays for a full index read
        /// in InitPapCache.
        /// </summary>
        static LubricatorAccess()
        {
            LubricatorAccess.Shared = new LubricatorAccess();
        }

        /// <summary>
        /// Guards both lubricatorCache and plantAreaPointCache. It is held only for short in-memory
        /// work; index reads and writes happen outside it, and it is never held while
        /// lubricatorAccessLock is being taken.
        /// </summary>
        private readonly object cacheSyncRoot = new object();
        /// <summary>
        /// Holds the latest version per Id, keyed with the default case-sensitive comparer. Entries
        /// carry values the index cannot restore: NativeBleDevice, and, through GetAll refreshes,
        /// TimeReceivedUtc and ConnectionState. Get hands out these objects directly, so changes
        /// callers make to them show up in the cache.
        /// </summary>
        private Dictionary<string, Lubricator> lubricatorCache = new Dictionary<string, Lubricator>();
        /// <summary>
        /// Serializes the write methods, so reading the current version and writing its successor
        /// cannot interleave with another write. LubricatorChanged handlers of these methods run
        /// while it is held.
        /// </summary>
        private object lubricatorAccessLock = new object();

        /// <summary>
        /// Private, and called only by the static constructor. Field initializers have already run,
        /// so the locks and lubricatorCache exist when InitPapCache calls GetAll. lubricatorCache
        /// is still empty then, so that GetAll refresh leaves it unchanged.
        /// </summary>
        LubricatorAccess()
        {
            this.InitPapCache();
        }

        /// <summary>
        /// Raised on the writing thread for inserts, replacements and deletions, and for the
        /// in-memory state change in UpdateConnectionState.
        /// </summary>
        public event EventHandler<LubricatorChangedEventArgs> LubricatorChanged;

        /// <summary>
        /// Returns the plants known for a customer area. The area is lowercased and trimmed the
        /// same way InitPapCache and PAPCache.Update normalize it, and null maps to the empty
        /// string, the key for records without an area. An unknown area gives an empty list.
        /// </summary>
        public IEnumerable<string> GetPlants(string customerArea)
        {
            customerArea = customerArea?.ToLower().Trim() ?? string.Empty;

            lock (this.cacheSyncRoot)
            {
                // ToList copies the keys while the lock is held, so callers can enumerate the
                // result while writers change the dictionaries. Enumerating the live key
                // collection during such a change would throw.
                if (this.plantAreaPointCache.TryGetValue(customerArea, out var cachedPlants))
                    return cachedPlants.GetPlants().ToList();
                return new List<string>();
            }
        }

        /// <summary>
        /// With forPlant null, the areas of all plants are returned. The same area name under two
        /// plants then appears twice: plants A and B, both with Hall, give Hall, Hall. Plant names
        /// are trimmed and matched ignoring case.
        /// </summary>
        public IEnumerable<string> GetAreas(string customerArea, string forPlant = null)
        {
            customerArea = customerArea?.ToLower().Trim() ?? string.Empty;

            lock (this.cacheSyncRoot)
            {
                if (this.plantAreaPointCache.TryGetValue(customerArea, out var cachedPlants))
                    return cachedPlants.GetAreas(forPlant?.Trim()).ToList();
                return new List<string>();
            }
        }

        /// <summary>
        /// A null plant or area widens the search to every plant or every area in scope. For
        /// example, GetPoints(ca, null, "Hall") collects the points of every plant's Hall area,
        /// while GetPoints(ca, "A", null) returns all points of plant A.
        /// </summary>
        public IEnumerable<string> GetPoints(string customerArea, string forPlant = null, string forArea = null)
        {
            customerArea = customerArea?.ToLower().Trim() ?? string.Empty;

            lock (this.cacheSyncRoot)
            {
                if (this.plantAreaPointCache.TryGetValue(customerArea, out var cachedPlants))
                    return cachedPlants.GetPoints(forPlant?.Trim(), forArea?.Trim()).ToList();
                return new List<string>();
            }
        }

        /// <summary>
        /// Answers from the location tree only, so it reflects latest versions that have a complete
        /// location. Any blank part gives false rather than a match. Comparisons ignore case after
        /// trimming, so plant "A ", area "hall" and point "P1" match a stored A/Hall/P1.
        /// </summary>
        public bool IsLocationAlreadyInUse(string customerArea, string plant, string area, string point)
        {
            if (string.IsNullOrWhiteSpace(plant) || string.IsNullOrWhiteSpace(area) || string.IsNullOrWhiteSpace(point))
                return false;

            customerArea = customerArea?.ToLower().Trim() ?? string.Empty;
            plant = plant.Trim();
            area = area.Trim();
            point = point.Trim();

            lock (this.cacheSyncRoot)
            {
                if (this.plantAreaPointCache.TryGetValue(customerArea, out var cachedPlants)
                    && cachedPlants.TryGetValue(plant.Trim(), out var cachedAreas)
                    && cachedAreas.TryGetValue(area.Trim(), out var cachedPoints))
                {
                    return cachedPoints.ContainsKey(point.Trim());
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the tree from every latest record read by GetAll. It groups by normalized
        /// customer area, then plant, area and point, each deduplicated ignoring case after
        /// trimming. Records missing a plant, area or point drop out at the matching Where, which
        /// mirrors the completeness rule in PAPCache.Update. The dictionaries ignore case anyway,
        /// so the Distinct calls only spare repeated Update calls. The finished tree is assigned
        /// only at the end.
        /// </summary>
        private void InitPapCache()
        {
            var cache = new LubricatorAccess.PAPCache();
            var allLubricators = this.GetAll();

            foreach (var customerAreaId in allLubricators.Select(l => l.CustomerAreaId?.ToLower().Trim() ?? string.Empty).Distinct())
            {
                var lubricatorsOfCurrentCustomerArea = allLubricators.Where(l => (l.CustomerAreaId?.ToLower().Trim() ?? string.Empty) == customerAreaId).ToArray();

                foreach (var plant in lubricatorsOfCurrentCustomerArea.Where(l => !string.IsNullOrWhiteSpace(l.Plant)).Select(l => l.Plant.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var lubricatorsOfCurrentPlant = lubricatorsOfCurrentCustomerArea.Where(l => !string.IsNullOrWhiteSpace(l.Plant) && l.Plant.Trim().Equals(plant, StringComparison.OrdinalIgnoreCase));

                    foreach (var plantArea in lubricatorsOfCurrentPlant.Where(l => !string.IsNullOrWhiteSpace(l.Area)).Select(l => l.Area.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        foreach (var point in lubricatorsOfCurrentPlant
                                    .Where(l => !string.IsNullOrWhiteSpace(l.Area) && l.Area.Trim().Equals(plantArea, StringComparison.OrdinalIgnoreCase))
                                    .Where(l => !string.IsNullOrWhiteSpace(l.Point))
                                    .Select(l => l.Point.Trim())
                                    .Distinct(StringComparer.OrdinalIgnoreCase))
                        {
                            // No old location is given, and a non-null new plant never equals a
                            // null old one, so the unchanged test never returns early here. Each
                            // call adds its point and removes nothing.
                            cache.Update(customerAreaId, plant, plantArea, point);
                        }
                    }
                }
            }

            this.plantAreaPointCache = cache;
        }

        /// <summary>
        /// Stores lub as the cached latest version for its Id. It carries over the NativeBleDevice
        /// of the entry it replaces unless a new device is passed. A null record or a blank Id
        /// leaves the cache as it is, so callers can pass a failed lookup straight in.
        /// </summary>
        private void UpdateCacheLubricator(Lubricator lub, object nativeBleDevice = null)
        {
            if (string.IsNullOrWhiteSpace(lub?.Id))
                return;

            lock (this.cacheSyncRoot)
            {
                if (nativeBleDevice != null)
                {
                    lub.NativeBleDevice = nativeBleDevice;
                }
                else if (this.lubricatorCache.ContainsKey(lub.Id))
                {
                    lub.NativeBleDevice = this.lubricatorCache[lub.Id].NativeBleDevice;
                }
                this.lubricatorCache[lub.Id] = lub;
            }
        }

        /// <summary>
        /// Refreshes only Ids that are already cached; records not cached yet are not added. Each
        /// replacement takes NativeBleDevice, TimeReceivedUtc and ConnectionState from the cached
        /// entry, so those in-memory values win over what the index returned.
        /// </summary>
        private void UpdateCacheAllLubricators(Lubricator[] lubricators)
        {
            lock (this.cacheSyncRoot)
            {
                // Keep local values that cannot be restored by the database
                foreach (var lubricator in lubricators)
                {
                    // Records with no Id (for example those known only by ZalvevelAppId) cannot be
                    // keyed and are skipped.
                    if (string.IsNullOrWhiteSpace(lubricator.Id))
                        continue;

                    if (lubricatorCache.ContainsKey(lubricator.Id))
                    {
                        lubricator.NativeBleDevice = lubricatorCache[lubricator.Id].NativeBleDevice;
                        lubricator.TimeReceivedUtc = lubricatorCache[lubricator.Id].TimeReceivedUtc;
                        lubricator.ConnectionState = lubricatorCache[lubricator.Id].ConnectionState;
                        lubricatorCache[lubricator.Id] = lubricator;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached instance when there is one, otherwise the latest indexed version with
        /// this Id, or null when none exists. The cache test uses the exact casing given, so
        /// another casing misses the cache and goes to the index query, which lowercases the id. A
        /// null id throws from the dictionary's TryGetValue.
        /// </summary>
        public Lubricator Get(string lubricatorId)
        {
            lock (this.cacheSyncRoot)
            {
                if (this.lubricatorCache.TryGetValue(lubricatorId, out var lub))
                    return lub;
            }

            // Both clauses must hold: the Id matches, and _IsLatest equals "true", since
            // bool.ToString gives "True" and is lowercased here.
            var query = new QueryGroupClause();
            query.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.Value, lubricatorId.ToLowerInvariant()));
            query.Clauses.Add(new QueryCompareClause("_IsLatest", QueryCompareOperator.Value, true.ToString().ToLowerInvariant()));

            using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                var lubricator = LuceneDataAccess.Get<Lubricator>(reader, query, new QueryParameters()).FirstOrDefault();
                // A found record becomes the cache entry, so later calls return this same
                // instance.
                this.UpdateCacheLubricator(lubricator);
                return lubricator;
            }
        }

        /// <summary>
        /// Reads one stored version by its UId, whether latest or historic, without touching either
        /// cache.
        /// </summary>
        public Lubricator GetExactLubricatorVersion(string uid)
        {
            using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                return LuceneDataAccess.Get<Lubricator>(reader, uid);
            }
        }

        /// <summary>
        /// Returns every stored version with this lubricator's Id, latest and historic, ordered by
        /// _TimeReceivedUtc. The true flag sits in the position that GetQueryParameters fills from
        /// IsAscending. ToArray runs inside the using, so results are read before the reader is
        /// disposed. The caches are left untouched.
        /// </summary>
        public IEnumerable<Lubricator> GetAllHistoricVersionsForLubricator(Lubricator lubricator)
        {
            var queryParams = new QueryParameters()
            {
                SortBy = new List<SortBy>() { new SortByField("_TimeReceivedUtc", true) }
            };
            QueryClause query = new QueryCompareClause("Id", QueryCompareOperator.Value, lubricator.Id.ToLowerInvariant());

            using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                return LuceneDataAccess.GetAll<Lubricator>(reader, query, queryParams).ToArray();
            }
        }

        /// <summary>
        /// ZalvevelAppId is an int field, so it must be matched in Lucene's prefix-coded form. A plain
        /// number string would not match.
        /// </summary>
        public Lubricator GetByZalvevelAppId(int zalvevelAppId)
        {
            var query = new QueryGroupClause();
            query.Clauses.Add(new QueryCompareClause("ZalvevelAppId", QueryCompareOperator.Value, NumericUtils.IntToPrefixCoded(zalvevelAppId)));
            query.Clauses.Add(new QueryCompareClause("_IsLatest", QueryCompareOperator.Value, true.ToString().ToLowerInvariant()));

            using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                var lubricator = LuceneDataAccess.Get<Lubricator>(reader, query, new QueryParameters()).FirstOrDefault();
                this.UpdateCacheLubricator(lubricator);
                return lubricator;
            }
        }

        /// <summary>
        /// Builds one conjunctive query from optional filters, each added only when requested:
        /// search text, the user's customer area, presence of an Id, a minimum receive time, and
        /// the latest-version flag. A null model means no sorting and no search.
        /// </summary>
        public Lubricator[] GetAll(DataFetchModel model = null, IUserContext user = null, bool includeHistoricVersions = false, bool withMacAddressOnly = false, DateTime? modifiedSince = null)
        {
            Lubricator[] lubricators = null;
            using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                QueryParameters queryParams;
                var query = new QueryGroupClause(QueryGroupOperator.Conjunction);

                if (model == null)
                    model = new DataFetchModel();

                if (model.SortModel != null)
                {
                    queryParams = this.GetQueryParameters(model.SortModel.SortBy, model.SortModel.IsAscending);
                }
                else
                {
                    queryParams = new QueryParameters();
                }

                if (model.SearchModel != null && !string.IsNullOrWhiteSpace(model.SearchModel.SearchTerm))
                {
                    // The term is trimmed, lowercased and wrapped in asterisks, so " Pump "
                    // becomes "*pump*" and matches anywhere inside any of the listed fields.
                    var asteriskedSearchTerm = "*" + model.SearchModel.SearchTerm.Trim().ToLowerInvariant() + "*";

                    // A disjunction, so a match in any one field, or in the synonym clause, is
                    // enough.
                    var searchClause = new QueryGroupClause(QueryGroupOperator.Disjunction);

                    // Here go the fields the user will be able to search for
                    searchClause.Clauses.Add(new QueryCompareClause("_Status", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(new QueryCompareClause("Plant", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(new QueryCompareClause("Area", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(new QueryCompareClause("Point", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(new QueryCompareClause("_LubricationSystem", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(new QueryCompareClause("Lubricant", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.WildcardMatch, asteriskedSearchTerm));
                    searchClause.Clauses.Add(LuceneDataAccess.SynonymClause(asteriskedSearchTerm));

                    query.Clauses.Add(searchClause);
                }

                if (user != null)
                {
                    // A user sees records of their own customer area plus records whose
                    // CustomerAreaId is empty or null.
                    var userAreaClause = new QueryGroupClause(QueryGroupOperator.Disjunction);

                    userAreaClause.Clauses.Add(new QueryCompareClause("CustomerAreaId", QueryCompareOperator.Value, user.AreaId?.ToLowerInvariant()));
                    userAreaClause.Clauses.Add(new QueryCompareClause("CustomerAreaId", QueryCompareOperator.Value, string.Empty));
                    userAreaClause.Clauses.Add(new QueryCompareClause("CustomerAreaId", QueryCompareOperator.Value, null));

                    query.Clauses.Add(userAreaClause);
                }

                if (withMacAddressOnly)
                {
                    // Keeps only records that have an Id, meaning one that is neither empty nor
                    // null.
                    var macAddressClause = new QueryGroupClause(QueryGroupOperator.Conjunction);

                    macAddressClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.InequalityMatch, ""));
                    macAddressClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.InequalityMatch, null));

                    query.Clauses.Add(macAddressClause);
                }

                if (modifiedSince != null)
                {
                    // The time is turned into milliseconds since the Unix epoch and prefix-coded
                    // as a long. This is the same numeric encoding GetByZalvevelAppId uses for its
                    // int field.
                    query.Clauses.Add(new QueryCompareClause("_TimeReceivedUtc", QueryCompareOperator.GreaterThanOrEqualTo, NumericUtils.LongToPrefixCoded(DateTimeHelper.GetMillisecondsFrom1970(modifiedSince.Value))));
                }

                if (!includeHistoricVersions)
                {
                    query.Clauses.Add(new QueryCompareClause("_IsLatest", QueryCompareOperator.Value, true.ToString().ToLowerInvariant()));
                }

                lubricators = LuceneDataAccess.GetAll<Lubricator>(reader, query, queryParams).ToArray();
                // Historic versions share Ids with the latest ones, so the cache is refreshed only
                // from a latest-only result. Otherwise an older version could replace a cached
                // entry.
                if (!includeHistoricVersions)
                {
                    this.UpdateCacheAllLubricators(lubricators);
                }
                return lubricators;
            }
        }

        /// <summary>
        /// Latest records without an Id (MAC address) that came from the central data source and
        /// carry an ZalvevelAppId and a complete plant/area/point location. These results are not
        /// written into the cache.
        /// </summary>
        public Lubricator[] GetAllUnlinkedLubricators()
        {
            Lubricator[] lubricators = null;
            using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
            {
                var queryParams = new QueryParameters() { };
                var query = new QueryGroupClause(QueryGroupOperator.Conjunction);

                // Compared with the lowercased enum name, so ZALVEVEL becomes "zalvevel".
                query.Clauses.Add(new QueryCompareClause("_Source", QueryCompareOperator.Value, Lubricator.DataSource.ZALVEVEL.ToString().ToLower()));
                var unlinkedClause = new QueryGroupClause(QueryGroupOperator.Disjunction);
                unlinkedClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.Value, string.Empty));
                unlinkedClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.Value, null));
                query.Clauses.Add(unlinkedClause);
                // ZalvevelAppId is checked only against the empty string, while the location
                // fields below are checked against both empty and null.
                query.Clauses.Add(new QueryCompareClause("ZalvevelAppId", QueryCompareOperator.InequalityMatch, string.Empty));
                query.Clauses.Add(new QueryCompareClause("Plant", QueryCompareOperator.InequalityMatch, string.Empty));
                query.Clauses.Add(new QueryCompareClause("Area", QueryCompareOperator.InequalityMatch, string.Empty));
                query.Clauses.Add(new QueryCompareClause("Point", QueryCompareOperator.InequalityMatch, string.Empty));
                query.Clauses.Add(new QueryCompareClause("Plant", QueryCompareOperator.InequalityMatch, null));
                query.Clauses.Add(new QueryCompareClause("Area", QueryCompareOperator.InequalityMatch, null));
                query.Clauses.Add(new QueryCompareClause("Point", QueryCompareOperator.InequalityMatch, null));

                query.Clauses.Add(new QueryCompareClause("_IsLatest", QueryCompareOperator.Value, true.ToString().ToLowerInvariant()));

                lubricators = LuceneDataAccess.GetAll<Lubricator>(reader, query, queryParams).ToArray();
            }
            return lubricators;
        }

        /// <summary>
        /// Sets the connection state on the object Get returns and writes nothing to the index.
        /// Subscribers get a Replace event. The state survives later GetAll refreshes because
        /// UpdateCacheAllLubricators copies ConnectionState from the cached entry. The write lock
        /// is not taken here.
        /// </summary>
        public void UpdateConnectionState(Lubricator lubricator, LubricatorConnectionState state)
        {
            var lub = this.Get(lubricator.Id);
            lub.ConnectionState = state;
            this.UpdateCacheLubricator(lub);

            this.LubricatorChanged?.Invoke(this, new LubricatorChangedEventArgs(LubricatorChangeType.Replace, lub));
        }

        /// <summary>
        /// Stores a full record. The previous latest version is kept as history with IsLatest
        /// false. A record without an Id is matched by ZalvevelAppId instead.
        /// </summary>
        public void InsertOrReplace(Lubricator lubricator)
        {
            lock (this.lubricatorAccessLock)
            {

                LubricatorChangeType changeType;
                Lubricator insertedLubricator;

                // A record without an Id but with a ZalvevelAppId is looked up by that number. Any
                // other record goes to Get, so a null Id with no ZalvevelAppId throws there.
                var existingLubricator = string.IsNullOrEmpty(lubricator.Id) && lubricator.ZalvevelAppId.HasValue
                    ? this.GetByZalvevelAppId(lubricator.ZalvevelAppId.Value)
                    : this.Get(lubricator.Id);

                // Replace path: the new version and the previous one are both written before a
                // single Commit, and the location tree then moves from the old location to the new
                // one.
                if (existingLubricator != null)
                {
                    changeType = LubricatorChangeType.Replace;

                    var updatedLubricator = lubricator;
                    var historicLubricator = existingLubricator;
                    // Get may return the very instance passed in, taken from the cache, and so
                    // already changed. The history copy is then cloned from the stored version,
                    // which also keeps setting IsLatest false on it from clearing the new version.
                    if (lubricator == existingLubricator)
                        historicLubricator = Lubricator.Clone(this.GetExactLubricatorVersion(lubricator.UId));

                    updatedLubricator.IsLatest = true;
                    historicLubricator.IsLatest = false;

                    using (var writer = LuceneDataManager.Shared.GetWriter(typeof(Lubricator)))
                    {
                        LuceneDataAccess.InsertOrReplace(writer, updatedLubricator);
                        LuceneDataAccess.InsertOrReplace(writer, historicLubricator);
                        writer.Commit();
                    }

                    // An unchanged location leaves the tree as it is; a changed one adds the new
                    // point and removes the old one.
                    lock (this.cacheSyncRoot)
                        this.plantAreaPointCache.Update(updatedLubricator, historicLubricator);

                    insertedLubricator = updatedLubricator;
                }
                else
                {
                    // No previous version exists, so only the new record is written, and its
                    // location, if complete, is added to the tree.
                    changeType = LubricatorChangeType.Insert;
                    lubricator.IsLatest = true;

                    using (var writer = LuceneDataManager.Shared.GetWriter(typeof(Lubricator)))
                    {
                        LuceneDataAccess.InsertOrReplace(writer, lubricator, true);
                    }

                    lock (this.cacheSyncRoot)
                        this.plantAreaPointCache.Update(lubricator);

                    insertedLubricator = lubricator;
                }

                // Both branches end here. A record without an Id, such as one matched by
                // ZalvevelAppId, is not cached, because UpdateCacheLubricator ignores blank Ids.
                this.UpdateCacheLubricator(insertedLubricator);
                this.LubricatorChanged?.Invoke(this, new LubricatorChangedEventArgs(changeType, insertedLubricator));
            }
        }

        /// <summary>
        /// Records a BLE broadcast for an existing lubricator. A changed broadcast, or one arriving
        /// more than a day after the stored TimeReceivedUtc, creates a new stored version.
        /// Otherwise only the in-memory receive time moves forward. An unknown lubricator is logged
        /// and ignored.
        /// </summary>
        public void InsertOrReplace(LubricatorBroadcastData data, object nativeBleDevice = null)
        {
            lock (this.lubricatorAccessLock)
            {
                var lub = this.Get(data.LubricatorId);
                if (lub != null)
                {
                    var now = DateTime.UtcNow;

                    var comparer = new LubricatorBroadcastsEqualityComparer();

                    // Determine if significant changes had occurred to the lubricator.
                    var significantBroadcastChange = !comparer.Equals(lub.BroadcastData, data)
                        || DateTime.UtcNow - lub.TimeReceivedUtc > TimeSpan.FromDays(1);

                    // Example: equal broadcast data with TimeReceivedUtc 25 hours back counts as a
                    // significant change through the one-day rule. Equal data from 2 hours back
                    // does not.
                    if (significantBroadcastChange)
                    {
                        // Update broadcast data because lubricators changed.
                        var updatedLub = Lubricator.Clone(lub);

                        updatedLub.BroadcastData = data;
                        updatedLub.Source = Lubricator.DataSource.Broadcast;
                        updatedLub.TimeReceivedUtc = now;
                        updatedLub.IsLatest = true;


                        // lub is the object Get cached. It is marked historic here and then
                        // written as the old version, and UpdateCacheLubricator below replaces the
                        // cache entry with updatedLub.
                        lub.IsLatest = false;

                        using (var writer = LuceneDataManager.Shared.GetWriter(typeof(Lubricator)))
                        {
                            LuceneDataAccess.InsertOrReplace(writer, updatedLub);
                            LuceneDataAccess.InsertOrReplace(writer, lub);
                            writer.Commit();
                        }

                        lock (this.cacheSyncRoot)
                            this.plantAreaPointCache.Update(updatedLub, lub);

                        lub = updatedLub;
                    }
                    else
                    {
                        // Nothing is written to the index. Because lub is the cached object, the
                        // new time shows in memory only.
                        lub.TimeReceivedUtc = now;
                    }

                    // A non-null nativeBleDevice is attached to the cached record; with null, the
                    // device of the previous cache entry is kept.
                    this.UpdateCacheLubricator(lub, nativeBleDevice);

                    //Only notify about lubricators with changed broadcast data
                    if (significantBroadcastChange)
                    {
                        this.LubricatorChanged?.Invoke(this, new LubricatorChangedEventArgs(LubricatorChangeType.Replace, lub));
                    }
                }
                else
                {
                    Logging.Instance.Log(string.Format("Tried to write BroadcastData for lubricator '{0}' but could not find it in database.", data.LubricatorId), NLog.LogLevel.Warn);
                }
            }
        }

        /// <summary>
        /// Applies data from a direct connection, finding the lubricator by MacAddress as its Id.
        /// Null data or an empty MacAddress is logged and ignored, and an unknown lubricator is
        /// logged as well.
        /// </summary>
        public void InsertOrReplace(LubricatorConnectionData data)
        {
            if (data == null)
            {
                Logging.Instance.Log("InsertOrReplace called with null-value for LubricatorConnectionData!", NLog.LogLevel.Warn);
                return;
            }
            if (string.IsNullOrEmpty(data.MacAddress))
            {
                Logging.Instance.Log("InsertOrReplace called with LubricatorConnectionData containing null-value for MAC-address!", NLog.LogLevel.Warn);
                return;
            }

            lock (this.lubricatorAccessLock)
            {
                var lub = this.Get(data.MacAddress);
                if (lub != null)
                {
                    var copy = Lubricator.Clone(lub);
                    // Read before ConnectionData is replaced, since afterwards this would return
                    // the new value.
                    var oldNextExchange = copy.ConnectionData?.NextExchange;

                    copy.ConnectionData = data;

                    // Update broadcast data, too.
                    if (copy.BroadcastData != null)
                    {
                        // When the record has broadcast data, its fields are refreshed from the
                        // connection data so both views agree. Drive changes only when
                        // LubricationSystem has a value.
                        copy.BroadcastData.CanisterSize = copy.ConnectionData.LcSize;

                        if (copy.ConnectionData.LubricationSystem.HasValue)
                            copy.BroadcastData.Drive = copy.ConnectionData.LubricationSystem.Value;

                        copy.BroadcastData.LcLevel = (short)copy.ConnectionData.RemainingVolume;
                        copy.BroadcastData.RunTimeBase = copy.ConnectionData.RuntimeBase;
                        copy.BroadcastData.RunTimeValue = copy.ConnectionData.RuntimeValue;
                        copy.BroadcastData.Status = copy.ConnectionData.DeviceState;
                    }

                    // A NextExchange that was already stored wins over the incoming one.
                    // copy.ConnectionData is the data object passed in, so this assignment also
                    // changes the caller's object.
                    if (oldNextExchange.HasValue)
                        copy.ConnectionData.NextExchange = oldNextExchange.Value;

                    // Unlike a broadcast, connection data always creates a new stored version,
                    // marked with Source Connection.
                    copy.Source = Lubricator.DataSource.Connection;
                    copy.TimeReceivedUtc = DateTime.UtcNow;
                    copy.IsLatest = true;
                    lub.IsLatest = false;

                    using (var writer = LuceneDataManager.Shared.GetWriter(typeof(Lubricator)))
                    {
                        LuceneDataAccess.InsertOrReplace(writer, copy);
                        LuceneDataAccess.InsertOrReplace(writer, lub);

                        writer.Commit();
                    }

                    lock (this.cacheSyncRoot)
                    {
                        this.plantAreaPointCache.Update(copy, lub);
                        lub = copy;
                    }

                    // Save new version in cache, but keep NativeBleDevice.
                    this.UpdateCacheLubricator(lub);

                    this.LubricatorChanged?.Invoke(
                        this,
                        new LubricatorChangedEventArgs(LubricatorChangeType.Replace, lub));
                }
                else
                {
                    Logging.Instance.Log(string.Format("Tried to write ConnectionData for lubricator '{0}' but could not find it in database.", data.MacAddress), NLog.LogLevel.Warn);
                }
            }
        }

        /// <summary>
        /// Removes every stored version with this Id, historic ones included, matching on the
        /// lowercased MAC address. Null or empty input throws before anything is read.
        /// </summary>
        public void DeleteByMacAddress(string macAddress)
        {
            lock (this.lubricatorAccessLock)
            {
                if (macAddress == null)
                    throw new ArgumentNullException(nameof(macAddress));
                if (macAddress.Length == 0)
                    throw new ArgumentException("Value must not be empty.", nameof(macAddress));

                var deleteQuery = new QueryGroupClause(QueryGroupOperator.Conjunction);
                deleteQuery.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.Value, macAddress.ToLowerInvariant()));
                var ignoreQueryParams = new QueryParameters();

                Lubricator[] lubricatorsToDelete;
                using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
                {
                    lubricatorsToDelete = LuceneDataAccess.GetAll<Lubricator>(reader, deleteQuery, ignoreQueryParams).ToArray();
                }

                lock (this.cacheSyncRoot)
                {
                    // Only latest versions are kept in the caches, so only they are removed from
                    // them. The location goes through Update with a null new version, which
                    // removes it without adding anything.
                    foreach (var l in lubricatorsToDelete.Where(l => l.IsLatest))
                    {
                        if (!string.IsNullOrEmpty(l.Id))
                            this.lubricatorCache.Remove(l.Id);
                        this.plantAreaPointCache.Update(null, l);
                    }
                }

                // The caches are cleared before the index delete. Every version is deleted by its
                // UId, and all deletions are committed once.
                using (var writer = LuceneDataManager.Shared.GetWriter(typeof(Lubricator)))
                {
                    foreach (var l in lubricatorsToDelete)
                        LuceneDataAccess.Delete(writer, typeof(Lubricator), l.UId);

                    writer.Commit();
                }

                // Notify Subscribers about deletion.
                foreach (var l in lubricatorsToDelete.Where(l => l.IsLatest))
                {
                    this.LubricatorChanged?.Invoke(
                        this,
                        new LubricatorChangedEventArgs(LubricatorChangeType.Delete, l));
                }
            }
        }

        /// <summary>
        /// Deletes only records that have this ZalvevelAppId and no Id. Once a record has a MAC address,
        /// it must be removed with DeleteByMacAddress.
        /// </summary>
        public void DeleteByZalvevelAppId(int zalvevelAppId)
        {
            lock (this.lubricatorAccessLock)
            {
                // Matches the prefix-coded ZalvevelAppId together with an Id that is null or
                // empty, so linked records with this number are kept.
                var deleteQuery = new QueryGroupClause(QueryGroupOperator.Conjunction);
                deleteQuery.Clauses.Add(new QueryCompareClause("ZalvevelAppId", QueryCompareOperator.Value, NumericUtils.IntToPrefixCoded(zalvevelAppId)));

                var ignoreValueClause = new QueryGroupClause(QueryGroupOperator.Disjunction);
                ignoreValueClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.Value, null));
                ignoreValueClause.Clauses.Add(new QueryCompareClause("Id", QueryCompareOperator.Value, string.Empty));
                deleteQuery.Clauses.Add(ignoreValueClause);
                
                var ignoreQueryParams = new QueryParameters();

                Lubricator[] lubricatorsToDelete;
                using (var reader = LuceneDataManager.Shared.GetReader(typeof(Lubricator)))
                {
                    lubricatorsToDelete = LuceneDataAccess.GetAll<Lubricator>(reader, deleteQuery, ignoreQueryParams).ToArray();
                }

                // These records have no Id, so the Id check skips the lubricatorCache removal, and
                // only the location tree changes here.
                lock (this.cacheSyncRoot)
                {
                    foreach (var l in lubricatorsToDelete.Where(l => l.IsLatest))
                    {
                        if (!string.IsNullOrEmpty(l.Id))
                            this.lubricatorCache.Remove(l.Id);
                        this.plantAreaPointCache.Update(null, l);
                    }
                }

                using (var writer = LuceneDataManager.Shared.GetWriter(typeof(Lubricator)))
                {
                    foreach (var l in lubricatorsToDelete)
                        LuceneDataAccess.Delete(writer, typeof(Lubricator), l.UId);

                    writer.Commit();
                }

                // Notify Subscribers about deletion.
                foreach (var l in lubricatorsToDelete.Where(l => l.IsLatest))
                {
                    this.LubricatorChanged?.Invoke(
                        this,
                        new LubricatorChangedEventArgs(LubricatorChangeType.Delete, l));
                }
            }
        }

        /// <summary>
        /// Maps a sort option to an ordered list of sort fields, all in the same direction; later
        /// fields break ties left by earlier ones. For example, Plant sorts by Plant, then Area,
        /// Point, RemainingPeriod and Id. An option not listed leaves the list empty, so no sorting
        /// is applied.
        /// </summary>
        private QueryParameters GetQueryParameters(SortOptions sortOpt, bool sortOrder)
        {
            var sortOption = new List<SortBy>();
            switch (sortOpt)
            {
                case SortOptions.RemainingDischargePeriod:
                    sortOption.Add(new SortByField("RemainingPeriod", sortOrder));
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Point", sortOrder));
                    break;
                case SortOptions.Plant:
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Point", sortOrder));
                    sortOption.Add(new SortByField("RemainingPeriod", sortOrder));
                    sortOption.Add(new SortByField("Id", sortOrder));
                    break;
                case SortOptions.Area:
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Point", sortOrder));
                    sortOption.Add(new SortByField("RemainingPeriod", sortOrder));
                    sortOption.Add(new SortByField("Id", sortOrder));
                    break;
                case SortOptions.Point:
                    sortOption.Add(new SortByField("Point", sortOrder));
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Id", sortOrder));
                    break;
                case SortOptions.LubricationSystem:
                    sortOption.Add(new SortByField("_LubricationSystem", sortOrder));
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Point", sortOrder));
                    sortOption.Add(new SortByField("Id", sortOrder));
                    break;
                case SortOptions.Lubricant:
                    sortOption.Add(new SortByField("Lubricant", sortOrder));
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Point", sortOrder));
                    sortOption.Add(new SortByField("Id", sortOrder));
                    break;
                case SortOptions.DischargePeriod:
                    sortOption.Add(new SortByField("DischargePeriod", sortOrder));
                    sortOption.Add(new SortByField("Plant", sortOrder));
                    sortOption.Add(new SortByField("Area", sortOrder));
                    sortOption.Add(new SortByField("Point", sortOrder));
                    sortOption.Add(new SortByField("Id", sortOrder));
                    break;
            }
            return new QueryParameters() { SortBy = sortOption };
        }

        /// <summary>
        /// Location tree: customer area, then plant, then area, then a set of points, each level a
        /// case-insensitive dictionary. Points are stored as keys with null values.
        /// </summary>
        public class PAPCache : Dictionary<string, PAPCache.PAPCacheCustomerArea>
        {
            public PAPCache() : base(StringComparer.OrdinalIgnoreCase)
            {
            }

            /// <summary>
            /// Moves a lubricator's location from oldVersion to newVersion. Passing only oldVersion
            /// removes its location, and passing only newVersion adds one; both null throws.
            /// </summary>
            public void Update(Lubricator newVersion, Lubricator oldVersion = null)
            {
                if (newVersion == null && oldVersion == null)
                    throw new ArgumentNullException(nameof(newVersion), "At least one lubricator, newVersion or oldVersion, must not be null.");

                this.Update(
                    newVersion?.CustomerAreaId,
                    newVersion?.Plant,
                    newVersion?.Area,
                    newVersion?.Point,

                    oldVersion?.CustomerAreaId,
                    oldVersion?.Plant,
                    oldVersion?.Area,
                    oldVersion?.Point);
            }

            /// <summary>
            /// Update the cache so the new plant/area/point location is updated and
            /// (if different) the old version of the lubricator is removed.
            /// </summary>
            public void Update(string newCustomerAreaId, string newPlant, string newArea, string newPoint,
                string oldCustomerAreaId = null, string oldPlant = null, string oldArea = null, string oldPoint = null)
            {
                // Customer areas are lowercased, with null mapped to the empty string. The other
                // parts are only trimmed and keep null, which the empty checks below treat as
                // missing.
                newCustomerAreaId = newCustomerAreaId?.ToLower().Trim() ?? string.Empty;
                oldCustomerAreaId = oldCustomerAreaId?.ToLower().Trim() ?? string.Empty;
                newPlant = newPlant?.Trim();
                oldPlant = oldPlant?.Trim();
                newArea = newArea?.Trim();
                oldArea = oldArea?.Trim();
                newPoint = newPoint?.Trim();
                oldPoint = oldPoint?.Trim();

                // This comparison ignores case as the dictionaries do, since a change of case only
                // would add nothing and then remove the location.
                if (string.Equals(newCustomerAreaId, oldCustomerAreaId)
                    && string.Equals(newPlant, oldPlant, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(newArea, oldArea, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(newPoint, oldPoint, StringComparison.OrdinalIgnoreCase))
                {
                    return; // Location unchanged, no need to update the cache
                }

                // A location counts only when plant, area and point are all non-empty after
                // trimming. Example: new A/Hall/"" with old A/Hall/P1 adds nothing and removes P1.
                bool newPlantAreaPointValid = !string.IsNullOrEmpty(newPlant) && !string.IsNullOrEmpty(newArea) && !string.IsNullOrEmpty(newPoint);
                bool oldPlantAreaPointValid = !string.IsNullOrEmpty(oldPlant) && !string.IsNullOrEmpty(oldArea) && !string.IsNullOrEmpty(oldPoint);

                if (newPlantAreaPointValid)
                    this.AddPoint(newCustomerAreaId, newPlant, newArea, newPoint);

                if (oldPlantAreaPointValid)
                    this.RemovePoint(oldCustomerAreaId, oldPlant, oldArea, oldPoint);
            }

            /// <summary>
            /// Creates the customer-area level on demand before passing the point down.
            /// </summary>
            private void AddPoint(string customerAreaId, string plant, string area, string point)
            {
                if (!this.TryGetValue(customerAreaId, out var customerAreaCollection))
                {
                    customerAreaCollection = new PAPCacheCustomerArea();
                    this[customerAreaId] = customerAreaCollection;
                }
                customerAreaCollection.AddPoint(plant, area, point);
            }

            /// <summary>
            /// An emptied customer area stays in the tree with no plants, since only the plant and
            /// area levels prune themselves.
            /// </summary>
            private void RemovePoint(string customerAreaId, string plant, string area, string point)
            {
                if (this.TryGetValue(customerAreaId, out var customerAreaCollection))
                    customerAreaCollection.RemovePoint(plant, area, point);
            }

            /// <summary>
            /// Plants of one customer area, each holding its areas.
            /// </summary>
            public class PAPCacheCustomerArea : Dictionary<string, PAPCachePlant>
            {
                public PAPCacheCustomerArea() : base(StringComparer.OrdinalIgnoreCase)
                {
                }

                public void AddPoint(string plant, string area, string point)
                {
                    if (!this.TryGetValue(plant, out var plantCollection))
                    {
                        plantCollection = new PAPCachePlant();
                        this[plant] = plantCollection;
                    }
                    plantCollection.AddPoint(area, point);
                }

                /// <summary>
                /// Removes the point and drops the plant once its last area is gone, so GetPlants
                /// lists only plants that still have at least one point.
                /// </summary>
                public void RemovePoint(string plant, string area, string point)
                {
                    if (this.TryGetValue(plant, out var plantCollection))
                    {
                        plantCollection.RemovePoint(area, point);
                        if (plantCollection.Count == 0)
                            this.Remove(plant);
                    }
                }

                public IEnumerable<string> GetPlants()
                    => this.Keys;

                /// <summary>
                /// A null forPlant merges the areas of all plants in plant order without removing
                /// duplicates. An unknown plant gives an empty list.
                /// </summary>
                public IEnumerable<string> GetAreas(string forPlant)
                {
                    if (forPlant == null)
                    {
                        var list = new List<string>();
                        foreach (var plantCollection in this.Values)
                            list.AddRange(plantCollection.GetAreas());
                        return list;
                    }

                    if (this.TryGetValue(forPlant, out var plant))
                        return plant.GetAreas();
                    return new List<string>();
                }

                /// <summary>
                /// A null forPlant gathers points from every plant and passes forArea on, so
                /// forArea then filters within each plant.
                /// </summary>
                public IEnumerable<string> GetPoints(string forPlant, string forArea)
                {
                    if (forPlant == null)
                    {
                        var list = new List<string>();
                        foreach (var plantCollection in this.Values)
                            list.AddRange(plantCollection.GetPoints(forArea));
                        return list;
                    }

                    if (this.TryGetValue(forPlant, out var plant))
                        return plant.GetPoints(forArea);
                    return new List<string>();
                }
            }

            public class PAPCachePlant : Dictionary<string, PAPCacheArea>
            {
                public PAPCachePlant() : base(StringComparer.OrdinalIgnoreCase)
                {
                }

                public void AddPoint(string area, string point)
                {
                    if (!this.TryGetValue(area, out var areaCollection))
                    {
                        areaCollection = new PAPCacheArea();
                        this[area] = areaCollection;
                    }
                    areaCollection.AddPoint(point);
                }

                /// <summary>
                /// Removing a point from an unknown area does nothing, and an area left empty is
                /// dropped.
                /// </summary>
                public void RemovePoint(string area, string point)
                {
                    if (this.TryGetValue(area, out var areaCollection))
                    {
                        areaCollection.RemovePoint(point);
                        if (areaCollection.Count == 0)
                            this.Remove(area);
                    }
                }

                public IEnumerable<string> GetAreas()
                    => this.Keys;

                public IEnumerable<string> GetPoints(string forArea)
                {
                    if (forArea == null)
                    {
                        var list = new List<string>();
                        foreach (var areaCollection in this.Values)
                            list.AddRange(areaCollection.GetPoints());
                        return list;
                    }

                    if (this.TryGetValue(forArea, out var area))
                        return area.GetPoints();
                    return new List<string>();
                }
            }

            /// <summary>
            /// Set of point names; only the keys matter.
            /// </summary>
            public class PAPCacheArea : Dictionary<string, object>
            {
                public PAPCacheArea() : base(StringComparer.OrdinalIgnoreCase)
                {
                }

                /// <summary>
                /// Setting by index makes a repeated add harmless, where Add would throw on a
                /// duplicate key.
                /// </summary>
                public void AddPoint(string point)
                    => this[point] = null;

                public void RemovePoint(string point)
                {
                    this.Remove(point);
                }

                public IEnumerable<string> GetPoints()
                    => this.Keys;
            }
        }
    }
}
