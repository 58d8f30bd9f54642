using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblanor.Storage.Index.Api
{
    /// <summary>
    /// Opens an index kept in a folder or in memory.
    /// </summary>
    public interface ILuceneIndexFactory
    {
        ILuceneIndex CreateDirectoryIndex(string path);

        ILuceneIndex CreateMemoryIndex();
    }

    /// <summary>
    /// One index with its stop words, its single writer and its shared reader.
    /// </summary>
    public interface ILuceneIndex : IDisposable
    {
        /// <summary>
        /// A null set removes the stop words of the culture.
        /// </summary>
        void SetStopWords(CultureInfo culture, ISet<string> words);

        ISet<string> GetStopWords(CultureInfo culture);

        IEnumerable<CultureInfo> GetStopWordCultures();

        bool IndexExists { get; }

        bool IsLocked { get; }

        bool IsDisposed { get; }

        event IndexModifiedEventHandler IndexModified;

        /// <summary>
        /// Fails at once when a writer already exists.
        /// </summary>
        ILuceneIndexWriter CreateIndexWriter();

        ILuceneIndexWriter CreateIndexWriter(TimeSpan timeout);

        Task<ILuceneIndexWriter> CreateIndexWriterAsync();

        Task<ILuceneIndexWriter> CreateIndexWriterAsync(TimeSpan timeout);

        /// <summary>
        /// A max age of 0 reopens the reader whenever the index has changed; otherwise a reader
        /// younger than that many milliseconds is reused.
        /// </summary>
        ILuceneIndexReader CreateIndexReader(int maxAge = 0);

        Task<ILuceneIndexReader> CreateIndexReaderAsync(int maxAge = 0);

        DateTime GetLastModified();

        DateTime GetLastOptimized();

        long? GetChangeTrackingVersion();

        void Optimize();

        Task OptimizeAsync();
    }

    /// <summary>
    /// Runs queries against one state of the index.
    /// </summary>
    public interface ILuceneIndexReader : IDisposable
    {
        IReadOnlyDictionary<string, string> UserData { get; }

        ICollection<string> GetFieldNames();

        int QueryCount(QueryClause clause);

        Task<int> QueryCountAsync(QueryClause clause);

        IReadOnlyList<ILuceneReaderDocument> QueryDocuments(QueryClause clause, IEnumerable<string> preloadedFields = null, bool scoreOrder = false, int maxCount = 0);

        Task<IReadOnlyList<ILuceneReaderDocument>> QueryDocumentsAsync(QueryClause clause, IEnumerable<string> preloadedFields = null, bool scoreOrder = false, int maxCount = 0);

        IReadOnlyList<ILuceneReaderDocument> QueryDocuments(QueryClause clause, QueryParameters parameters);

        Task<IReadOnlyList<ILuceneReaderDocument>> QueryDocumentsAsync(QueryClause clause, QueryParameters parameters);

        ILuceneOccurrences[] QueryOccurrences(QueryClause clause, string[] fields);

        Task<ILuceneOccurrences[]> QueryOccurrencesAsync(QueryClause clause, string[] fields);

        LuceneOccurrence[] QuerySuggestions(QueryClause clause, SuggestionParameters parameters, string search);

        Task<LuceneOccurrence[]> QuerySuggestionsAsync(QueryClause clause, SuggestionParameters parameters, string search);

        Task<LuceneOccurrence[]> QuerySuggestionsAsync(QueryClause clause, SuggestionParameters parameters, string search, CancellationToken token);
    }

    /// <summary>
    /// Collects changes by id term and writes them on Commit.
    /// </summary>
    public interface ILuceneIndexWriter : IDisposable
    {
        int CacheSize { get; set; }

        IDictionary<string, string> UserData { get; }

        ILuceneIndex Index { get; }

        ILuceneWriterDocument CreateOrUpdate(LuceneTerm id);

        void DeleteDocument(LuceneTerm id);

        IEnumerable<ILuceneReaderDocument> Search(LuceneTerm term);

        event DocumentIndexingEventHandler DocumentIndexing;

        event DocumentDeletingEventHandler DocumentDeleting;

        void Commit(long? changeTrackingVersion = null);

        bool IsDisposed { get; }
    }

    /// <summary>
    /// The stored values of one document.
    /// </summary>
    public interface ILuceneReaderDocument
    {
        string GetValue(string fieldName);

        IEnumerable<string> GetValues(string fieldName);

        IEnumerable<string> GetFieldNames();
    }

    /// <summary>
    /// A document being written.
    /// </summary>
    public interface ILuceneWriterDocument : ILuceneReaderDocument
    {
        bool IsExisting { get; }

        void AddValue(LuceneFieldFlags flags, string fieldName, string value);

        void SetValue(LuceneFieldFlags flags, string fieldName, string value);

        void SetValue(LuceneFieldFlags flags, string fieldName, TextReader reader, CultureInfo culture);

        void SetValues(LuceneFieldFlags flags, string fieldName, IEnumerable<string> values);

        void RemoveField(string fieldName);
    }

    /// <summary>
    /// How often each value of one field occurs among the matched documents.
    /// </summary>
    public interface ILuceneOccurrences : IEnumerable<LuceneOccurrence>
    {
        string FieldName { get; }

        int NullOccurrences { get; }

        int NotNullOccurrences { get; }

        /// <summary>
        /// The counts over the whole index rather than the matched documents.
        /// </summary>
        IEnumerable<LuceneOccurrence> GetAllOccurrences();
    }
}
