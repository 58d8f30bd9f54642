using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// With equals true, matches documents whose field holds the value; a null value matches
    /// documents with no value in the field. With equals false, the selection is inverted.
    /// </summary>
    internal class LuceneExistsFilter : Filter
    {
        private readonly string field;
        private readonly bool equals;
        private readonly string value;

        public LuceneExistsFilter(string field, bool equals, string value)
        {
            this.field = field;
            this.equals = equals;
            this.value = value;
        }

        /// <summary>
        /// The searcher runs over one atomic view of the whole index, so the context's reader
        /// holds index-wide document ids. Deleted documents are skipped by the field index
        /// iterators, so the accepted documents are the live ones already.
        /// </summary>
        public override DocIdSet GetDocIdSet(AtomicReaderContext context, IBits acceptDocs)
        {
            return new ExistsDocIdSet(context.AtomicReader, field, equals, value);
        }

        private class ExistsDocIdSet : DocIdSet
        {
            private readonly IndexReader reader;
            private readonly string field;
            private readonly bool equals;
            private readonly string value;
            
            public ExistsDocIdSet(IndexReader reader, string field, bool equals, string value)
            {
                this.reader = reader;
                this.field = field;
                this.equals = equals;
                this.value = value;
            }

            public override DocIdSetIterator GetIterator()
            {
                // Built on first use for this reader and field, then reused.
                return LuceneFieldIndexCache.GetIndex(this.reader, this.field).CreateDocIdSetIterator(this.reader, this.equals, this.value);
            }
        }
    }
}
