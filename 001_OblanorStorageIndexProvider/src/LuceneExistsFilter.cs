using Lucene.Net.Index;
using Lucene.Net.Search;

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

        public override DocIdSet GetDocIdSet(IndexReader reader)
        {
            return new ExistsDocIdSet(reader, field, equals, value);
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

            public override DocIdSetIterator Iterator()
            {
                // Built on first use for this reader and field, then reused.
                return LuceneFieldIndexCache.GetIndex(this.reader, this.field).CreateDocIdSetIterator(this.reader, this.equals, this.value);
            }
        }
    }
}
