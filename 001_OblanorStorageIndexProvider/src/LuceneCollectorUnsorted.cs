/*
 * Keeps hit document numbers in the order they arrive, up to max of them when max is positive, and
 * returns those after skip. Because it refuses out-of-order delivery, numbers increase within each
 * segment.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using System;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class LuceneCollectorUnsorted : LuceneCollector
    {
        private readonly int max;

        private int[] documents;
        private int count;

        public LuceneCollectorUnsorted(int max) : base()
        {
            this.max = max;

            this.documents = new int[16];
            this.count = 0;
        }

        public sealed override bool AcceptsDocsOutOfOrder => false;

        public override int Count => count;

        public override void CollectInternal(int doc)
        {
            // Hits past max are dropped and not counted, so Count never exceeds a positive max.
            if (this.max <= 0 || this.count < this.max)
            {
                if (documents.Length == count)
                {
                    int size = this.documents.Length * 2;
                    Array.Resize<int>(ref this.documents, size);
                }
                this.documents[count] = doc;
                this.count++;
            }
        }

        public override int[] GetDocuments(int skip)
        {
            if (skip < 0)
            {
                skip = 0;
            }

            if (skip >= count)
            {
                return LuceneCollector.EMPTY;
            }

            // Skip applies to the stored hits: max 10 with skip 4 returns stored entries 4 to 9,
            // six in all.
            int resultCount = Math.Min(count - skip, max > 0 ? max : int.MaxValue);
            int[] result = new int[resultCount];
            Array.Copy(this.documents, skip, result, 0, resultCount);
            return result;
        }
    }
}
