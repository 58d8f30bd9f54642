using Lucene.Net.Index;
using Lucene.Net.Search;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// Matches documents whose field holds any of the values (isIn true) or none of them (isIn
    /// false).
    /// </summary>
    internal class LuceneContainsFilter : Filter
    {
        private readonly string field;
        private readonly bool isIn;
        private readonly IList<string> values;

        public LuceneContainsFilter(string field, bool isIn, IList<string> values): base()
        {
            this.field = field;
            this.isIn = isIn;
            this.values = values;
        }

        public override DocIdSet GetDocIdSet(IndexReader reader)
        {
            return new ContainsDocIdSet(reader, field, isIn, values);
        }

        private class ContainsDocIdSet : DocIdSet
        {
            private readonly IndexReader reader;
            private readonly string field;
            private readonly bool isIn;
            private readonly IList<string> values;

            public ContainsDocIdSet(IndexReader reader, string field, bool isIn, IList<string> values)
            {
                this.reader = reader;
                this.field = field;
                this.isIn = isIn;
                this.values = values;
            }

            public override DocIdSetIterator Iterator()
            {
                // The field index is built on first use for this reader and field, then reused
                // from the per-reader cache.
                return LuceneFieldIndexCache.GetIndex(this.reader, this.field).CreateDocIdSetIterator(this.reader, this.isIn, this.values);
            }
        }
    }
}
