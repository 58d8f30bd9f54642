/*
 * Builds and caches per-field structures that tell, for each document, which terms of one field it
 * holds. LuceneFieldIndex.Create counts the field's terms and builds a bit-set index below 32
 * terms and a linked-list index otherwise. LuceneFieldIndexCache keeps one dictionary of these
 * indexes per reader core, found through a global set of weakly held readers, so repeated requests
 * for a field on the same core reuse one build. The terms and document assignments of an index are
 * those seen when it was built.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class LuceneFieldIndexCache {

        /// <summary>
        /// Keyed by field name; one instance belongs to one reader core.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IFieldIndex> indexes = new System.Collections.Concurrent.ConcurrentDictionary<string, IFieldIndex>();

        private LuceneFieldIndexCache() { }

        private IFieldIndex GetIndexInternal(IndexReader reader, string fieldName)
        {
            // ConcurrentDictionary may run the factory more than once when two threads miss
            // together, and then keeps one of the results. The lambda uses the captured fieldName,
            // which equals name here.
            return this.indexes.GetOrAdd(fieldName, (string name) => LuceneFieldIndex.Create(reader, fieldName));
        }

        public static IFieldIndex GetIndex(IndexReader reader, string fieldName)
        {
            return LuceneFieldIndexCache.GetCache(reader).GetIndexInternal(reader, fieldName);
        }

        private class CacheItem
        {
            public CacheItem(IndexReader reader)
            {
                // The weak reference lets the reader be collected while its entry is still listed.
                this.Reader = new WeakReference<IndexReader>(reader);
                this.Cache = new LuceneFieldIndexCache();
            }

            public WeakReference<IndexReader> Reader { get; }
            
            public LuceneFieldIndexCache Cache { get; }
        }

        private static HashSet<CacheItem> caches = new HashSet<CacheItem>();
        private static object lockObject = new object();

        /// <summary>
        /// Finds the cache whose reader shares this reader's CoreCacheKey and drops entries whose
        /// reader was collected. The scan is linear and runs under one global lock.
        /// </summary>
        private static LuceneFieldIndexCache GetCache(IndexReader reader)
        {
            // The lock guards the shared set only; the field index itself is built after GetCache
            // returns and the lock is released.
            lock (lockObject)
            {
                CacheItem cache = null;
                List<CacheItem> remove = null;

                foreach (CacheItem item in caches)
                {
                    if (item.Reader.TryGetTarget(out IndexReader ir))
                    {
                        // CoreCacheKey is compared by reference, so readers over the same core
                        // share one cache.
                        if (ir.CoreCacheKey == reader.CoreCacheKey)
                        {
                            cache = item;
                        }
                    }
                    else
                    {
                        if (remove == null)
                        {
                            remove = new List<CacheItem>();
                        }
                        remove.Add(item);
                    }
                }

                for (int i = 0; remove != null && i < remove.Count; i++)
                {
                    // Removal waits until after the loop because a HashSet must not change while
                    // it is enumerated.
                    caches.Remove(remove[i]);
                }

                if (cache == null)
                {
                    // The first reader seen for a core creates the entry and is the reader held
                    // weakly from then on.
                    cache = new CacheItem(reader);
                    caches.Add(cache);
                }
                return cache.Cache;
            }
        }
    }

    /// <summary>
    /// Holds the term lookup and per-slot document counts that both index kinds share.
    /// </summary>
    internal abstract class LuceneFieldIndex
    {
        /// <summary>
        /// Slot 0 stands for no value and stays null; slots 1 and up hold the field's terms in
        /// enumeration order, which the binary search relies on.
        /// </summary>
        private readonly string[] lookup;
        /// <summary>
        /// counts[slot] is the number of live documents that held the term when the index was
        /// built; slot 0 is never filled here.
        /// </summary>
        private readonly int[] counts;

        protected LuceneFieldIndex(string[] lookup, int[] counts)
        {
            this.lookup = lookup;
            this.counts = counts;
        }

        public string[] Lookup => this.lookup;

        public int[] Counts => this.counts;

        /// <summary>
        /// Returns 0 for a null key, the slot of a found term, or a negative number for an absent
        /// term, since a miss yields the complement of an insertion point of at least 1. Example
        /// with terms a and c: "c" gives 2, "b" gives -3.
        /// </summary>
        protected int BinarySearchLookup(string key)
        {
            if (key == null)
            {
                return 0;
            }
            return Array.BinarySearch(this.Lookup, 1, this.Lookup.Length - 1, key, StringComparer.Ordinal);
        }

        private static int GetTermCount(IndexReader reader, string fieldName, int limit)
        {
            int count = 0;

            TermsEnum termEnum = GetTermsEnum(reader, fieldName);
            // The limit stops the walk early, so a field with many terms costs at most limit
            // steps.
            while (count < limit && termEnum.MoveNext())
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// The terms of one field in order, or none when the field has no terms.
        /// </summary>
        internal static TermsEnum GetTermsEnum(IndexReader reader, string fieldName)
        {
            Terms terms = MultiFields.GetTerms(reader, fieldName);
            return terms == null ? TermsEnum.EMPTY : terms.GetEnumerator();
        }


        public static IFieldIndex Create(IndexReader reader, string fieldName)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Counting stops at 32, so a result of 32 means at least 32 terms.
            int termCount = LuceneFieldIndex.GetTermCount(reader, fieldName, 32);
            IFieldIndex fieldIndex = null;

            // Below 32 terms, one bit per term fits in an int and bit 31 stays unused.
            if (termCount < 32)
            {
                fieldIndex = LuceneFieldIndex_BitSet.CreateFieldIndex(reader, fieldName, termCount);
            }
            else
            {
                fieldIndex = LuceneFieldIndex_LinkedList.CreateFieldIndex(reader, fieldName);
            }

            sw.Stop();
            return fieldIndex;
        }
    }
}
