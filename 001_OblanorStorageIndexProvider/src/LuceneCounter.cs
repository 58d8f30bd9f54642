/*
 * Counts matching documents without storing them. Since it needs neither scores nor segment bases,
 * its reader and scorer callbacks do nothing and any delivery order is accepted.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class LuceneCounter : ICollector
    {
        private int count;

        public LuceneCounter() { }

        public bool AcceptsDocsOutOfOrder => true;

        public void Collect(int doc)
        {
            this.count++;
        }

        public void SetNextReader(AtomicReaderContext context) { }

        public void SetScorer(Scorer scorer) { }

        public int Count => count;
    }
}
