/*
 * Counts how often each value of one field occurs among a fixed set of document ids. The first
 * count or enumeration loads the field's value lookup and per-value counters under a lock, and
 * later calls reuse them. Counter slot 0 holds documents without a value, so value enumeration
 * starts at id 1. GetAllOccurrences skips the cached data and reports counts across the whole
 * index.
 */
namespace Oblanor.Storage.Index.Provider
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Oblanor.Storage.Index.Api;

    internal class LuceneOccurrences : ILuceneOccurrences
    {
        private readonly LuceneIndexReader reader;
        private readonly string fieldName;
        private readonly int[] documents;
        private readonly object lockObject = new object();

        private bool hasData;
        private string[] lookup;
        private int[] counters;

        internal LuceneOccurrences(LuceneIndexReader reader, string fieldName, int[] documents)
        {
            this.reader = reader;
            this.fieldName = fieldName;
            this.documents = documents;
        }

        public string FieldName
        {
            get
            {
                return this.fieldName;
            }
        }

        public int NullOccurrences
        {
            get
            {
                this.EnsureData();
                // Slot 0 counts documents that have no value for the field. With an empty document
                // set the counters are never built, and this returns 0.
                return this.counters != null ? this.counters[0] : 0;
            }
        }

        public int NotNullOccurrences
        {
            get
            {
                this.EnsureData();
                // Example: 10 documents with counters[0] = 3 give 7.
                return this.documents.Length - this.NullOccurrences;
            }
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once data is loaded, and the inner
        /// test stops a thread that waited on the lock from loading a second time.
        /// </summary>
        private void EnsureData()
        {
            if (!this.hasData)
            {
                lock (this.lockObject)
                {
                    if (!this.hasData)
                    {
                        var index = this.reader.GetStringIndex(this.fieldName);
                        this.lookup = index.Lookup;
                        // With no documents, counting is skipped and counters stays null, which
                        // the getters and the enumerator treat as no occurrences.
                        if (this.documents.Length > 0)
                        {
                            this.counters = index.CountValues(reader.IndexReader, this.documents);
                        }
                    }

                    this.hasData = true;
                }
            }
        }
        
        public IEnumerable<LuceneOccurrence> GetAllOccurrences()
        {
            var index = this.reader.GetStringIndex(this.fieldName);
            var lookup = index.Lookup;
            var counts = index.Counts;

            // Id 0 is the no-value slot, so only ids from 1 upwards with a positive count are
            // yielded.
            for (int id = 1, max = lookup.Length; id < max; id++)
            {
                var count = counts[id];
                if (count > 0)
                {
                    var value = lookup[id];
                    yield return new LuceneOccurrence(value, count);
                }
            }
        }

        public IEnumerator<LuceneOccurrence> GetEnumerator()
        {
            this.EnsureData();
            if (this.counters != null)
            {                
                // Ids here index both the lookup and the counters, so the two arrays must come
                // from the same string index.
                for (int id = 1, max = lookup.Length; id < max; id++)
                {
                    var count = counters[id];
                    if (count > 0)
                    {
                        var value = lookup[id];
                        yield return new LuceneOccurrence(value, count);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
