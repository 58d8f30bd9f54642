/*
 * Collects query hits into a bitset indexed by top-level document id and counts them. The bitset
 * is sized by the caller. Search calls SetNextReader for each segment before that segment's
 * Collect calls, and the segment's base offset turns local ids into global ones.
 */
namespace Oblanor.Storage.Index.Provider
{
    using System;
    using System.Collections;
    using System.Threading;
    using Lucene.Net.Index;
    using Lucene.Net.Search;

    internal sealed class SuggestionDocumentFilterCollector : ICollector
    {
        private int docBase;
        private int count;
        private readonly BitArray documents;
        private readonly CancellationToken token;

        internal SuggestionDocumentFilterCollector(int maxDocs, CancellationToken token)
        {
            this.documents = new BitArray(maxDocs);
            this.token = token;
        }

        public int Count
        {
            get
            {
                return this.count;
            }
        }

        public BitArray Documents
        {
            get
            {
                return this.documents;
            }
        }

        public bool AcceptsDocsOutOfOrder
        {
            get
            {
                // Hits are only recorded in a bitset, so their order does not matter.
                return true;
            }
        }

        public void Collect(int doc)
        {
            // Cancellation is checked before the 1st, 257th, 513th hit and so on, every 256 hits,
            // to keep the per-hit cost low.
            if ((this.count & 0xFF) == 0)
            {
                this.token.ThrowIfCancellationRequested();
            }

            this.count++;
            // Example: local doc 5 in a segment with DocBase 1000 sets bit 1005.
            doc += this.docBase;
            this.documents.Set(doc, true);
        }

        public void SetNextReader(AtomicReaderContext context)
        {
            this.docBase = context.DocBase;
        }

        /// <summary>
        /// Scores are not used, so the scorer is ignored.
        /// </summary>
        public void SetScorer(Scorer scorer)
        {
        }
    }
}
