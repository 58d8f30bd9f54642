using System;

namespace Oblanor.Storage.Index.Api
{
    public delegate void IndexModifiedEventHandler(object sender, IndexModifiedEventArgs e);

    public delegate void DocumentIndexingEventHandler(object sender, DocumentIndexingEventArgs e);

    public delegate void DocumentDeletingEventHandler(object sender, DocumentDeletingEventArgs e);

    /// <summary>
    /// Raised after a commit that wrote changes.
    /// </summary>
    public class IndexModifiedEventArgs : EventArgs
    {
        public IndexModifiedEventArgs()
        {
        }
    }

    /// <summary>
    /// Raised before a changed document is written.
    /// </summary>
    public class DocumentIndexingEventArgs : EventArgs
    {
        public DocumentIndexingEventArgs(LuceneTerm term, ILuceneWriterDocument document)
        {
            this.Term = term;
            this.Document = document;
        }

        public LuceneTerm Term { get; }

        public ILuceneWriterDocument Document { get; }
    }

    /// <summary>
    /// Raised before the documents of a term are deleted.
    /// </summary>
    public class DocumentDeletingEventArgs : EventArgs
    {
        public DocumentDeletingEventArgs(LuceneTerm term)
        {
            this.Term = term;
        }

        public LuceneTerm Term { get; }
    }
}
