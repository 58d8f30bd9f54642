/*
 * Base for collectors that gather the matching documents of a search and return them as document
 * numbers; Create chooses score-ordered or hit-order storage. Lucene calls SetNextReader for each
 * segment before that segment's Collect calls, so the stored base turns segment-relative numbers
 * into index-wide ones.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using System;

namespace Oblanor.Storage.Index.Provider
{
    internal abstract class LuceneCollector : ICollector
    {
        /// <summary>
        /// Shared empty result that the subclasses return when skip leaves nothing.
        /// </summary>
        public static int[] EMPTY = new int[0];
        
        private Scorer scorer;
        private IndexReader reader;
        private int docBase;

        public abstract int Count { get; }

        public LuceneCollector() { }

        protected Scorer Scorer => this.scorer;

        public abstract bool AcceptsDocsOutOfOrder { get; }

        public void Collect(int doc)
        {
            // Example: document 5 in a segment whose base is 1000 is stored as 1005.
            doc += this.docBase;
            CollectInternal(doc);
        }

        public abstract void CollectInternal(int doc);

        public abstract int[] GetDocuments(int skip);

        public void SetNextReader(AtomicReaderContext context)
        {
            this.reader = context.Reader;
            this.docBase = context.DocBase;
        }

        public void SetScorer(Scorer scorer)
        {
            this.scorer = scorer;
        }

        /// <summary>
        /// In both kinds, a max of zero or less means no limit.
        /// </summary>
        public static LuceneCollector Create(bool sorted, int max)
        {
            if (sorted)
            {
                return new LuceneCollectorSorted(max);
            }
            return new LuceneCollectorUnsorted(max);
        }
    }
}
