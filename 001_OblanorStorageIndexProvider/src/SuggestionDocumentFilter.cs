namespace Oblanor.Storage.Index.Provider
{
    using System;
    using System.Collections;
    using System.Threading;

    using Lucene.Net.Index;
    using Lucene.Net.Search;

    /// <summary>
    /// Counts term frequencies restricted to the documents matching a query, for ranking
    /// suggestions.
    /// </summary>
    internal sealed class SuggestionDocumentFilter : IDisposable
    {        
        #region Fields (4)

        private readonly TermDocs termDocs;
        private readonly BitArray documents;
        private readonly int[] docs = new int[32];
        private readonly int[] freqs = new int[32];

        #endregion Fields

        #region Constructors (1)

        private SuggestionDocumentFilter(TermDocs termDocs, BitArray documents, int count)
        {
            this.termDocs = termDocs;
            this.documents = documents;
            this.Count = count;
        }

        public static SuggestionDocumentFilter Create(IndexReader reader, Query query, CancellationToken token)
        {
            if (query == null)
            {
                // No query means every live document matches, so no bitset is kept.
                return new SuggestionDocumentFilter(reader.TermDocs(), null, reader.NumDocs()); 
            }
            else
            {
                using (var searcher = new IndexSearcher(reader))
                {
                    // Cancellation is checked while collecting hits, so a long search can stop
                    // early.
                    var collector = new SuggestionDocumentFilterCollector(reader.MaxDoc, token);
                    searcher.Search(query, collector);
                    return new SuggestionDocumentFilter(reader.TermDocs(), collector.Documents, collector.Count);
                }
            }
        }

        #endregion Constructors

        #region Properties (1)

        /// <summary>
        /// Number of matching documents.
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
            // Reads postings in blocks of 32 and counts only documents set in the bitset.
            int freq = 0;

            termDocs.Seek(term);
            int count;
            while ((count = termDocs.Read(docs, freqs)) > 0)
            {
                if (this.documents == null)
                {
                    // Without a filter every document in the block counts.
                    freq += count;
                }
                else
                {
                    for (int i = 0; i < count; i++)
                    {
                        if (this.documents.Get(docs[i]))
                        {
                            freq++;
                        }
                    }
                }
            }
            return freq;
        }

        public void Dispose()
        {
            this.termDocs?.Dispose();
        }

        #endregion Methods
    }
}
