using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Oblanor.Storage.Index.Api;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// Batches pending updates and deletes under one lock and writes them to the index on Flush.
    /// Commit then persists them together with the commit user data.
    /// </summary>
    internal class LuceneIndexWriter : ILuceneIndexWriter, IDocumentProvider
    {
        private const int INITIAL_CACHE_SIZE = 1000;

        private readonly Dictionary<LuceneTerm, LuceneWriterDocument> changedDocs = new Dictionary<LuceneTerm, LuceneWriterDocument>();
        private readonly List<Analyzer> analyzers = new List<Analyzer>();
        private readonly List<TokenStream> streams = new List<TokenStream>();
        private readonly HashSet<LuceneTerm> deletedDocs = new HashSet<LuceneTerm>();

        private readonly object lockObject = new object();

        private readonly LuceneTransaction transaction = new LuceneTransaction();

        private readonly LuceneIndex index;
        private readonly IndexWriter writer;
        private readonly IDictionary<string, string> userData;
        private readonly SemaphoreSlim indexWriterLock;
        
        private DirectoryReader reader;
        private bool hasChanges;
        private bool disposed;

        public int CacheSize { get; set; } = INITIAL_CACHE_SIZE;

        internal LuceneIndexWriter(LuceneIndex index, SemaphoreSlim indexWriterLock)
        {
            this.index = index;

            // If no index exists yet, the open mode CREATE makes the writer build a fresh one.
            // Otherwise it appends to the existing index rather than overwriting it.
            bool alreadyExisting = index.IndexExists;

            IndexWriterConfig config = new IndexWriterConfig(LuceneIndex.LUCENE_VERSION, index.CreateAnalyzer());
            config.OpenMode = alreadyExisting ? OpenMode.APPEND : OpenMode.CREATE;
            this.writer = new IndexWriter(index.Directory, config);
            if (!alreadyExisting)
            {
                // The new, empty index is committed at once, so that it exists on disk even when
                // this writer is disposed without a commit.
                this.writer.Commit();
            }
            this.reader = DirectoryReader.Open(this.writer, true);

            // Starts from the user data of the last commit so that its keys carry over into the
            // next commit. The "modified" stamp is taken once per writer instance, not once per
            // commit.
            this.userData = new Dictionary<string, string>(this.writer.CommitData);
            this.userData[LuceneIndex.USER_DATA_MODIFIED] = LuceneIndex.CreateTimeStamp();

            this.indexWriterLock = indexWriterLock;
        }

        ~LuceneIndexWriter()
        {
            Dispose(false);
        }

        public IDictionary<string, string> UserData
        {
            get { return this.userData; }
        }
        

        private Document CreateDocument(LuceneTerm id)
        {
            Document doc = new Document();

            Field idField = new Field(id.FieldName, id.Value, Field.Store.YES, Field.Index.NOT_ANALYZED_NO_NORMS);
            doc.Add(idField);

            return doc;
        }

        /// <summary>
        /// Each stream gets an analyzer of its own, because an analyzer hands the same stream
        /// back on its next call, which would take the text away from a field still waiting for
        /// Flush. The analyzers are disposed with the writer. Each stream is tracked so it can be
        /// disposed once Flush has indexed the documents that may read it.
        /// </summary>
        internal TokenStream CreateTokenStream(string fieldName, TextReader reader, CultureInfo culture)
        {
            Analyzer analyzer = this.index.CreateAnalyzer(culture);
            this.analyzers.Add(analyzer);
            TokenStream stream = analyzer.GetTokenStream(fieldName, reader);
            this.streams.Add(stream);
            return stream;
        }

        public ILuceneIndex Index
        {
            get { return this.index; }
        }

        private static Term CreateTerm(LuceneTerm id)
        {
            return new Term(id.FieldName, id.Value);
        }

        private Document SearchById(LuceneTerm id)
        {
            Term term = CreateTerm(id);
            // Ids are expected to be unique. Finding a second match for the same id term throws
            // instead of picking one.
            DocsEnum docs = MultiFields.GetTermDocsEnum(reader, MultiFields.GetLiveDocs(reader), term.Field, term.Bytes);
            if (docs != null && docs.NextDoc() != DocIdSetIterator.NO_MORE_DOCS)
            {
                int docId = docs.DocID;
                if (docs.NextDoc() != DocIdSetIterator.NO_MORE_DOCS)
                {
                    throw new Exception("More than one document with id=" + id);
                }
                return RestoreFields(docId, reader.Document(docId));
            }
            return null;
        }

        /// <summary>
        /// A document read back from the index holds its stored fields typed as analysed text, so
        /// saving it again would split the values of exact fields into words and their terms,
        /// the update term among them, would no longer match. Each field is therefore added again
        /// with the flags it was written with: a value that is itself a term of its field in this
        /// document was indexed unanalysed, and the field infos tell indexing and norms.
        /// </summary>
        private Document RestoreFields(int docId, Document stored)
        {
            FieldInfos fieldInfos = MultiFields.GetMergedFieldInfos(this.reader);
            IBits liveDocs = MultiFields.GetLiveDocs(this.reader);
            Document doc = new Document();
            foreach (IIndexableField field in stored.Fields)
            {
                string value = field.GetStringValue();
                FieldInfo info = fieldInfos.FieldInfo(field.Name);
                if (value == null || info == null)
                {
                    doc.Add(field);
                    continue;
                }
                Field.Index index = Field.Index.NO;
                if (info.IsIndexed)
                {
                    DocsEnum docs = MultiFields.GetTermDocsEnum(this.reader, liveDocs, field.Name, new BytesRef(value));
                    bool exact = docs != null && docs.Advance(docId) == docId;
                    index = exact ? (info.OmitsNorms ? Field.Index.NOT_ANALYZED_NO_NORMS : Field.Index.NOT_ANALYZED)
                                  : (info.OmitsNorms ? Field.Index.ANALYZED_NO_NORMS : Field.Index.ANALYZED);
                }
                doc.Add(new Field(field.Name, value, Field.Store.YES, index, info.HasVectors ? Field.TermVector.YES : Field.TermVector.NO));
            }
            return doc;
        }

        public ILuceneWriterDocument CreateOrUpdate(LuceneTerm id)
        {
            CheckUnDisposed();

            lock (this.lockObject)
            {
                this.transaction.OpenTransaction();

                // Pending updates and deletes share one limit. With CacheSize 1000, 600 changes
                // plus 400 deletes make the next call flush first.
                if (changedDocs.Count + deletedDocs.Count >= CacheSize)
                {
                    Flush();
                }

                LuceneWriterDocument changed = null;
                // An id deleted within the same batch is created anew: its delete and any change
                // before it are dropped, so the update replaces the stored document.
                bool deleted = deletedDocs.Remove(id);
                if (deleted)
                {
                    changedDocs.Remove(id);
                }
                // A repeated id within the same batch returns the same cached document, so edits
                // accumulate on one object. Otherwise the document starts from its stored fields
                // when it is found, or from a new document holding only the id field.
                if (!changedDocs.TryGetValue(id, out changed))
                {
                    Document oldDoc = deleted ? null : SearchById(id);
                    bool isExisting = oldDoc != null;
                    if (!isExisting)
                    {
                        oldDoc = CreateDocument(id);
                    }

                    changed = new LuceneWriterDocument(this, isExisting, oldDoc);
                    this.changedDocs[id] = changed;
                }
                return changed;
            }
        }

        public void DeleteDocument(LuceneTerm id)
        {
            CheckUnDisposed();

            lock (this.lockObject)
            {
                this.transaction.OpenTransaction();

                if (changedDocs.Count + deletedDocs.Count >= CacheSize)
                {
                    Flush();
                }

                // A delete of an id also pending as a change is applied after that change during
                // Flush, so the document ends up deleted.
                deletedDocs.Add(id);
            }
        }
        
        public IEnumerable<ILuceneReaderDocument> Search(LuceneTerm term)
        {
            CheckUnDisposed();

            Term luceneTerm = CreateTerm(term);
            DocsEnum docs = MultiFields.GetTermDocsEnum(reader, MultiFields.GetLiveDocs(reader), luceneTerm.Field, luceneTerm.Bytes);
            while (docs != null && docs.NextDoc() != DocIdSetIterator.NO_MORE_DOCS)
            {
                yield return new LuceneReaderDocument(this, docs.DocID);
            }
        }

        internal async Task WaitForCommitAsync(TimeSpan timeout)
        {
            // After disposal this returns at once instead of waiting on the transaction.
            if (!this.disposed)
            {
                await this.transaction.WaitForCommitAsync(timeout);
            }
        }

        public event DocumentIndexingEventHandler DocumentIndexing;

        private void OnDocumentIndexing(LuceneTerm id, ILuceneWriterDocument document)
        {
            DocumentIndexing?.Invoke(this, new DocumentIndexingEventArgs(id, document));
        }
        
        public event DocumentDeletingEventHandler DocumentDeleting;

        private void OnDocumentDeleting(LuceneTerm term)
        {
            DocumentDeleting?.Invoke(this, new DocumentDeletingEventArgs(term));
        }

        /// <summary>
        /// Runs under lockObject in every call shown. Updates are written before deletes, and only
        /// then are token streams disposed, because UpdateDocument may still consume them.
        /// </summary>
        private void Flush()
        {
            if (this.changedDocs.Count > 0 || this.deletedDocs.Count > 0)
            {
                foreach (KeyValuePair<LuceneTerm, LuceneWriterDocument> entry in changedDocs)
                {
                    LuceneTerm updateTerm = entry.Key;
                    LuceneWriterDocument doc = entry.Value;

                    OnDocumentIndexing(updateTerm, doc);

                    Term term = CreateTerm(updateTerm);
                    this.writer.UpdateDocument(term, doc.Document);
                }
                this.changedDocs.Clear();

                foreach (TokenStream stream in this.streams)
                {
                    stream?.Dispose();
                }
                this.streams.Clear();

                foreach (LuceneTerm deleteTerm in deletedDocs)
                {
                    OnDocumentDeleting(deleteTerm);

                    Term term = CreateTerm(deleteTerm);
                    this.writer.DeleteDocuments(term);
                }
                this.deletedDocs.Clear();

                // Reopens the reader from the writer so that later SearchById and Search calls see
                // what was just flushed.
                this.reader.Dispose();
                this.reader = DirectoryReader.Open(this.writer, true);

                // Kept until Commit, so a commit still happens when an earlier Flush triggered by
                // CacheSize did all the work.
                this.hasChanges = true;
            }
        }

        public void Commit(long? changeTrackingVersion)
        {
            CheckUnDisposed();

            lock (this.lockObject)
            {
                this.Flush();

                if (this.hasChanges)
                {
                    // The key is always overwritten. A commit without a version therefore does not
                    // carry forward the version loaded from the previous commit.
                    if (changeTrackingVersion != null)
                    {
                        this.userData[LuceneIndex.USER_DATA_CHANGE_TRACKING_VERSION] = changeTrackingVersion.Value.ToString();
                    }
                    else
                    {
                        this.userData[LuceneIndex.USER_DATA_CHANGE_TRACKING_VERSION] = "";
                    }
                    this.writer.SetCommitData(this.userData);
                    this.writer.Commit();
                    this.hasChanges = false;

                    this.index.OnIndexModified();
                }

                // Completes the transaction even when there was nothing to commit, so
                // WaitForCommitAsync callers are released.
                this.transaction.CommitTransaction();
            }
        }
        
        private void CheckUnDisposed()
        {
            if (this.disposed)
            {
                throw new ObjectDisposedException("LuceneIndexWriter");
            }
        }

        public Document GetDocument(int id)
        {
            return this.reader.Document(id);
        }

        public bool IsDisposed
        {
            get { return this.disposed; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes sure the semaphore is released exactly once, on both the
            // Dispose and the finalizer path. Managed resources are only touched when disposing.
            // A writer whose constructor failed never got the semaphore; its creator released it.
            if (!this.disposed)
            {
                this.disposed = true;

                if (disposing)
                {
                    DocumentDeleting = null;
                    DocumentIndexing = null;

                    this.changedDocs.Clear();
                    this.deletedDocs.Clear();

                    // Discards whatever was flushed but not committed before the writer is closed.
                    this.writer.Rollback();
                    this.reader.Dispose();
                    this.writer.Dispose();

                    foreach (TokenStream stream in this.streams)
                    {
                        stream?.Dispose();
                    }
                    this.streams.Clear();

                    foreach (var analyzer in this.analyzers)
                    {
                        analyzer?.Dispose();
                    }
                    this.analyzers.Clear();
                }
                this.indexWriterLock?.Release();
            }
        }
    }
}
