/*
 * Wraps a single document id and asks the provider to load the stored document only when one of
 * its values or field names is first read. The loaded document is then kept for later reads
 * through the same value.
 */
namespace Oblanor.Storage.Index.Provider
{
    using Oblanor.Storage.Index.Api;
    using System.Collections.Generic;
    using Lucene.Net.Documents;

    /// <summary>
    /// A struct holding a provider reference, an id and a lazily filled document.
    /// </summary>
    internal struct LuceneReaderDocument : ILuceneReaderDocument
    {
        private readonly IDocumentProvider documentProvider;
        private readonly int id;
        private Document document;

        internal LuceneReaderDocument(IDocumentProvider documentProvider, int id)
        {
            this.id = id;
            this.documentProvider = documentProvider;
            this.document = null;
        }

        private Document Document
        {
            get
            {
                // The provider is called only while no document has been cached. A provider that
                // returns null is called again on the next access.
                if (this.document == null)
                {
                    this.document = this.documentProvider.GetDocument(this.id);
                }

                return this.document;
            }
        }

        public string GetValue(string fieldName)
        {
            return this.Document.GetStringValue(fieldName);
        }

        public IEnumerable<string> GetValues(string fieldName)
        {
            return this.Document.GetStringValues(fieldName);
        }

        public IEnumerable<string> GetFieldNames()
        {
            return this.Document.GetFieldNames();
        }
    }
}
