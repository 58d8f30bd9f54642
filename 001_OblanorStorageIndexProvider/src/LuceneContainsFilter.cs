using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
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

        /// <summary>
        /// The searcher runs over one atomic view of the whole index, so the context's reader
        /// holds index-wide document ids. Deleted documents are skipped by the field index
        /// iterators, so the accepted documents are the live ones already.
        /// </summary>
        public override DocIdSet GetDocIdSet(AtomicReaderContext context, IBits acceptDocs)
        {
            return new ContainsDocIdSet(context.AtomicReader, field, isIn, values);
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

            public override DocIdSetIterator GetIterator()
            {
                // The field index is built on first use for this reader and field, then reused
                // from the per-reader cache.
                return LuceneFieldIndexCache.GetIndex(this.reader, this.field).CreateDocIdSetIterator(this.reader, this.isIn, this.values);
            }
        }
    }
}
