/*
 * Presents a fixed array of document ids as a read-only list of lazily loaded documents. Each list
 * position maps to an id, and the list also acts as the document provider for the documents it
 * hands out. Loading goes through the index reader with an optional selector built from the
 * preloaded field names.
 */
namespace Oblanor.Storage.Index.Provider
{
    using Lucene.Net.Documents;
    using Oblanor.Storage.Index.Api;
    using System.Collections;
    using System.Collections.Generic;

    internal class LuceneReaderDocumentList : IReadOnlyList<ILuceneReaderDocument>, IDocumentProvider
    {
        private readonly LuceneIndexReader reader;
        private readonly int[] documents;
        private readonly LuceneFieldSelector fieldSelector;

        /// <summary>
        /// Null reader or documents throw ArgumentNullException. Null preloadedFields leaves the
        /// selector null.
        /// </summary>
        internal LuceneReaderDocumentList(LuceneIndexReader reader, int[] documents, IEnumerable<string> preloadedFields)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }
            if (documents == null)
            {
                throw new System.ArgumentNullException("documents");
            }

            this.reader = reader;
            this.documents = documents;
            if (preloadedFields != null)
            {
                this.fieldSelector = new LuceneFieldSelector(preloadedFields);
            }
            else
            {
                this.fieldSelector = null;
            }
        }

        /// <summary>
        /// Loads document id through the reader, limited by the selector when one was built.
        /// </summary>
        public Document GetDocument(int id)
        {
            return this.reader.IndexReader.Document(id, this.fieldSelector);
        }
        
        /// <summary>
        /// Maps a list position to its document id. Positions outside 0..Count-1 throw from the
        /// array access. Each call creates a new wrapper, so documents already loaded are not
        /// shared between calls.
        /// </summary>
        private ILuceneReaderDocument Get(int index)
        {
            return new LuceneReaderDocument(this, this.documents[index]);
        }
        
        public ILuceneReaderDocument this[int index]
        {
            get { return this.Get(index); }
        }
        
        public int Count
        {
            get { return this.documents.Length; }
        }
        
        public IEnumerator<ILuceneReaderDocument> GetEnumerator()
        {
            for (var index = 0; index < this.documents.Length; index++)
            {
                yield return this.Get(index);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
