/*
 * Limits term document frequencies to the documents matched by a query. Create runs the query once
 * through a collector that marks matches in a bitset sized to the reader's MaxDoc. DocFreq then
 * walks a term's live postings and counts only marked documents. With no query there is no bitset,
 * and every live document counts.
 */
namespace Oblanor.Storage.Index.Provider
{
    using System;
    using System.Collections;
    using System.Threading;

    using Lucene.Net.Index;
    using Lucene.Net.Search;
    using Lucene.Net.Util;

    internal sealed class SuggestionDocumentFilter : IDisposable
    {        
        #region Fields (3)

        private readonly IndexReader reader;
        /// <summary>
        /// Live-document bits passed to the postings enumeration, so deleted documents are never
        /// counted.
        /// </summary>
        private readonly IBits liveDocs;
        /// <summary>
        /// Matches indexed by top-level document id, or null when no query was given.
        /// </summary>
        private readonly BitArray documents;

        #endregion Fields

        #region Constructors (1)

        private SuggestionDocumentFilter(IndexReader reader, BitArray documents, int count)
        {
            this.reader = reader;
            this.liveDocs = MultiFields.GetLiveDocs(reader);
            this.documents = documents;
            this.Count = count;
        }

        public static SuggestionDocumentFilter Create(IndexReader reader, Query query, CancellationToken token)
        {
            if (query == null)
            {
                // No query: Count is the number of live documents and no search is run.
                return new SuggestionDocumentFilter(reader, null, reader.NumDocs);
            }
            else
            {
                var searcher = new IndexSearcher(reader);
                // Cancellation through the token surfaces as an exception from Search, and no
                // filter is created.
                var collector = new SuggestionDocumentFilterCollector(reader.MaxDoc, token);
                searcher.Search(query, collector);
                return new SuggestionDocumentFilter(reader, collector.Documents, collector.Count);
            }
        }

        #endregion Constructors

        #region Properties (1)

        /// <summary>
        /// Number of documents the filter admits: the live count without a query, the collected hit
        /// count with one.
        /// </summary>
        public int Count
        {
            get; private set;
        }

        #endregion Properties

        #region Methods (2)

        // Public Methods (2) 

        public int DocFreq(Term term)
        {
            // Reads the live postings and counts only documents set in the bitset.
            int freq = 0;

            DocsEnum termDocs = MultiFields.GetTermDocsEnum(this.reader, this.liveDocs, term.Field, term.Bytes);
            int doc;
            // A null enumeration, as when the field or term is absent, leaves the count at 0.
            while (termDocs != null && (doc = termDocs.NextDoc()) != DocIdSetIterator.NO_MORE_DOCS)
            {
                // Without a filter every document counts.
                if (this.documents == null || this.documents.Get(doc))
                {
                    freq++;
                }
            }
            return freq;
        }

        /// <summary>
        /// Nothing is held open: each DocFreq call reads its postings afresh.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion Methods
    }
}
