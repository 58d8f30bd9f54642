using Lucene.Net.Index;
using Lucene.Net.Search;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// Counts hits only. Ids, segments and scores are ignored, so any hit order is accepted.
    /// </summary>
    internal sealed class LuceneCounter : Collector
    {
        private int count;

        public LuceneCounter() : base() { }

        public sealed override bool AcceptsDocsOutOfOrder => true;

        public sealed override void Collect(int doc)
        {
            this.count++;
        }

        public override void SetNextReader(IndexReader reader, int docBase) { }

        public override void SetScorer(Scorer scorer) { }

        public int Count => count;
    }
}
