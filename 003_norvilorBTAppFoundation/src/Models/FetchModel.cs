/*
 * Holds the sort, search and filter settings used when fetching data, as one record whose Id
 * starts as "default". Each settings property creates a fresh object when its backing field is
 * null, so readers never get a null model, even after deserialization. Sort stores its choice as a
 * lowercase string and exposes it as a SortOptions value parsed from that string.
 */
using System;
using norvilor.BTApp.Foundation.DataStorage;
using Newtonsoft.Json;

namespace norvilor.BTApp.Foundation.Models
{
    [LuceneIndexConfigRef(LuceneIndexConfigId.Default)]
    public class DataFetchModel
    {
        /// <summary>
        /// Assigned as the Id of every new instance.
        /// </summary>
        public const string DefaultId = "default";
        private Sort sortModel;
        private Search searchModel;
        private Filter filterModel;

        public DataFetchModel()
        {
            this.Id = DefaultId;
            this.SortModel = new Sort();
            this.SearchModel = new Search();
        }

        [LuceneUniqueIdentifier]
        public string Id { get; set; }

        /// <summary>
        /// A null set by deserialization or by a caller is replaced with a default Sort on the next
        /// read.
        /// </summary>
        public Sort SortModel { 
            get 
            {
                if (sortModel == null)
                {
                    sortModel = new Sort();
                }
                return sortModel;
            } 
            set => sortModel = value; 
        }

        public Search SearchModel {
            get
            {
                if (searchModel == null)
                {
                    searchModel = new Search();
                }
                return searchModel;
            }
            set => searchModel = value; 
        }
        /// <summary>
        /// FilterModel is not set in the constructor; this getter creates it on first read.
        /// </summary>
        public Filter FilterModel {
            get 
            {
                if (filterModel == null)
                {
                    filterModel = new Filter();
                }
                return filterModel;
            }
            set => filterModel = value;
        }
    }

    public class Sort
    {

        public Sort()
        {
            this.SortBy = SortOptions.RemainingDischargePeriod;
            this.IsAscending = false;
        }

        /// <summary>
        /// Serialized form of SortBy. It must hold a SortOptions name in any case for SortBy to
        /// read, and the constructor sets one.
        /// </summary>
        public string _SortyBy { get; set; }

        /// <summary>
        /// Reads parse case-insensitively and writes store lowercase: RemainingDischargePeriod is
        /// stored as "remainingdischargeperiod".
        /// </summary>
        [JsonIgnore]
        public SortOptions SortBy { get => (SortOptions) Enum.Parse(typeof(SortOptions), _SortyBy, true); set => _SortyBy = value.ToString().ToLower() ; }
        public bool IsAscending { get; set; }
    }

    public class Search
    {
        public Search()
        {
            this.SearchTerm = string.Empty;
            this.IsSearchButtonVisible = false;
        }
        public string SearchTerm { get; set; }

        public bool IsSearchButtonVisible { get; set; }
    }

    /// <summary>
    /// Carries no settings; FilterModel still returns an instance.
    /// </summary>
    public class Filter
    {
    }


}
