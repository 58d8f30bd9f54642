/*
 * Gives one caller a handle on a shared LuceneIndexReader. The constructor adds a reference and
 * Dispose removes it, so the shared reader stays open while any wrapper lives, even after the
 * index has replaced it with a newer one. Each Get and Query method checks that the wrapper is not
 * yet disposed and then forwards the call to the shared reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblanor.Storage.Index.Api;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;

namespace Oblanor.Storage.Index.Provider
{
	internal class LuceneIndexReaderWrapper : ILuceneIndexReader
	{
		/// <summary>
		/// Null after Dispose; that null is what marks the wrapper as disposed.
		/// </summary>
		private LuceneIndexReader reader;

		public LuceneIndexReaderWrapper(LuceneIndexReader reader)
		{
			this.reader = reader;
			this.reader.IncrementReferences();
		}

		private void CheckUnDisposed()
		{
			if (this.reader == null)
			{
				throw new ObjectDisposedException("LuceneIndexReaderWrapper");
			}
		}

		public IReadOnlyDictionary<string, string> UserData
		{
			get { return this.reader.UserData; }
		}

		public ICollection<string> GetFieldNames()
		{
			this.CheckUnDisposed();
			return this.reader.GetFieldNames();
		}

		public int QueryCount(QueryClause clause)
		{
			this.CheckUnDisposed();
			return this.reader.QueryCount(clause);
		}

		/// <summary>
		/// The disposal check runs when the call is made, before the await, and its exception comes
		/// back through the returned task.
		/// </summary>
		public async Task<int> QueryCountAsync(QueryClause clause)
		{
			this.CheckUnDisposed();
			return await this.reader.QueryCountAsync(clause);
		}

		/// <summary>
		/// Builds QueryParameters from the simple arguments. scoreOrder selects the single
		/// SortByScore, which the reader serves with the score-ordered collector, and maxCount 0
		/// means no limit. The preloaded field names are copied to a list.
		/// </summary>
		public IReadOnlyList<ILuceneReaderDocument> QueryDocuments(QueryClause clause, IEnumerable<string> preloadedFields = null, bool scoreOrder = false, int maxCount = 0)
		{
			this.CheckUnDisposed();
			var parameters = new QueryParameters
			{
				SortBy = scoreOrder ? new List<SortBy> { SortByScore.Instance } : null,
				Skip = 0,
				Top = maxCount,
				Preloaded = preloadedFields?.ToList()
			};
			return this.reader.QueryDocuments(clause, parameters);
		}

		public async Task<IReadOnlyList<ILuceneReaderDocument>> QueryDocumentsAsync(QueryClause clause, IEnumerable<string> preloadedFields = null, bool scoreOrder = false, int maxCount = 0)
		{
			this.CheckUnDisposed();
			var parameters = new QueryParameters
			{
				SortBy = scoreOrder ? new List<SortBy> { SortByScore.Instance } : null,
				Skip = 0,
				Top = maxCount,
				Preloaded = preloadedFields?.ToList()
			};
			return await this.reader.QueryDocumentsAsync(clause, parameters);
		}

		/// <summary>
		/// Passes the parameters on unchanged, so skip, top and any sort order apply as the reader
		/// handles them.
		/// </summary>
		public IReadOnlyList<ILuceneReaderDocument> QueryDocuments(QueryClause clause, QueryParameters parameters)
		{
			this.CheckUnDisposed();
			return this.reader.QueryDocuments(clause, parameters);
		}

		public async Task<IReadOnlyList<ILuceneReaderDocument>> QueryDocumentsAsync(QueryClause clause, QueryParameters parameters)
		{
			this.CheckUnDisposed();
			return await this.reader.QueryDocumentsAsync(clause, parameters);
		}

		public ILuceneOccurrences[] QueryOccurrences(QueryClause clause, string[] fields)
		{
			this.CheckUnDisposed();
			return this.reader.QueryOccurrences(clause, fields);
		}

		public async Task<ILuceneOccurrences[]> QueryOccurrencesAsync(QueryClause clause, string[] fields)
		{
			this.CheckUnDisposed();
			return await this.reader.QueryOccurrencesAsync(clause, fields);
		}

		public LuceneOccurrence[] QuerySuggestions(QueryClause clause, SuggestionParameters parameters, string search)
		{
			this.CheckUnDisposed();
			return this.reader.QuerySuggestions(clause, parameters, search);
		}

		public async Task<LuceneOccurrence[]> QuerySuggestionsAsync(QueryClause clause, SuggestionParameters parameters, string search)
		{
			this.CheckUnDisposed();
			return await this.reader.QuerySuggestionsAsync(clause, parameters, search);
		}

		public async Task<LuceneOccurrence[]> QuerySuggestionsAsync(QueryClause clause, SuggestionParameters parameters, string search, CancellationToken token)
		{
			this.CheckUnDisposed();
			return await this.reader.QuerySuggestionsAsync(clause, parameters, search, token);
		}

		/// <summary>
		/// The field is cleared before the decrement, so a second Dispose finds null and does not
		/// release the reference again.
		/// </summary>
		public void Dispose()
		{
			var reader_ = this.reader;
			this.reader = null;
			if (reader_ != null)
			{
				reader_.DecrementReferences();
			}
		}
	}
}
