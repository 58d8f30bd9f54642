/*
 * Answers queries against one snapshot of the index, taken when the reader is opened and searched
 * through a single atomic view. Paging, score order and field sorting are chosen per request
 * before the hits become document lists, occurrence lists, counts or suggestions. A reference
 * count decides when the Lucene reader and the analyzer are disposed. The reader also records
 * which fields are looked up, so later readers can preload the most used ones.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblanor.Storage.Index.Api;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;
using System;

namespace Oblanor.Storage.Index.Provider
{
	internal class LuceneIndexReader
	{
		/// <summary>
		/// At most this many of the most used fields are preloaded for each new reader.
		/// </summary>
		private const int MAX_PRELOADED = 24;

		private readonly DateTime created;
		private readonly LuceneIndex index;
		private readonly DirectoryReader directoryReader;
		private readonly AtomicReader reader;
		private readonly IndexSearcher searcher;
		private readonly Analyzer analyzer;
		private readonly LuceneQueryBuilder queryBuilder;
		/// <summary>
		/// Starts at 1 for the owning index; each wrapper adds one, and the resources are disposed
		/// when the count falls to zero.
		/// </summary>
		private int referenceCounter;

		private LuceneIndexReader(LuceneIndex index)
		{
			this.created = DateTime.UtcNow;
			this.index = index;
			// One atomic view over all segments keeps document ids index-wide, as the field
			// indexes, collectors and filters expect.
			this.directoryReader = DirectoryReader.Open(index.Directory);
			this.reader = SlowCompositeReaderWrapper.Wrap(this.directoryReader);
			this.searcher = new IndexSearcher(this.reader);
			this.analyzer = index.CreateAnalyzer();
			this.queryBuilder = new LuceneQueryBuilder(this);
			this.referenceCounter = 1;
		}

		public bool IsDisposed()
		{
			return this.referenceCounter <= 0;
		}

		public DateTime Created
		{
			get { return created; }
		}

		/// <summary>
		/// With preload false, the preload runs on a background task and the reader is returned
		/// before it finishes.
		/// </summary>
		public static LuceneIndexReader Create(LuceneIndex index, bool preload)
		{
			Stopwatch stopWatch = Stopwatch.StartNew();
			LuceneIndexReader rc = new LuceneIndexReader(index);
			if (preload)
			{
				rc.PreloadStringIndex();
			}
			else
			{
				new Task(rc.PreloadStringIndex).Start();
			}
			stopWatch.Stop();
			return rc;
		}

		private void PreloadStringIndex()
		{
			// Orders fields by access count, highest first. Each load goes through GetStringIndex,
			// so preloading also adds one to every preloaded field's count.
			string[] fieldToLoad = this.Index.StringIndexAccessStatistics.OrderByDescending(i => i.Value).Select(j => j.Key).ToArray();
			for (int i = 0; (i < fieldToLoad.Length) && (i < MAX_PRELOADED); i++)
			{
				this.GetStringIndex(fieldToLoad[i]);
			}
		}

		public LuceneIndex Index
		{
			get { return this.index; }
		}

		public void IncrementReferences()
		{
			Interlocked.Increment(ref this.referenceCounter);
		}

		public void DecrementReferences()
		{
			// Disposal happens only on the step to zero, so a further decrement below zero does
			// not dispose twice.
			if (Interlocked.Decrement(ref this.referenceCounter) == 0)
			{
				// Disposing the wrapper also disposes the directory reader.
				this.reader.Dispose();
				this.analyzer.Dispose();
			}
		}

		internal IndexReader IndexReader
		{
			get { return this.reader; }
		}

		internal Analyzer Analyzer
		{
			get { return this.analyzer; }
		}

		internal IFieldIndex GetStringIndex(string field)
		{
			var statistics = this.Index.StringIndexAccessStatistics;
			// The count turns negative only when an increment wraps past int.MaxValue; all counts
			// are then cleared to start over.
			var count = statistics.AddOrUpdate(field, 1, (key, count_) => count_ + 1);
			if (count < 0) statistics.Clear();
			return LuceneFieldIndexCache.GetIndex(this.reader, field);
		}

		/// <summary>
		/// Null parameters return every match in index order. A skip that passes all live documents
		/// returns LuceneCollector.EMPTY before any search runs. With no sort the hits come in
		/// index order, a lone SortByScore uses the score-ordered collector, and any other sort
		/// goes through a sorted search.
		/// </summary>
		private int[] QueryDocumentsInternal(QueryClause clause, QueryParameters parameters)
		{
			if (parameters == null)
			{
				return QueryDocumentsUnsorted(clause, false, 0, 0);
			}
			if (parameters.Skip >= reader.NumDocs)
			{
				return LuceneCollector.EMPTY;
			}
			if ((parameters.SortBy == null) || (parameters.SortBy.Count == 0))
			{
				return QueryDocumentsUnsorted(clause, false, parameters.Skip, parameters.Top);
			}
			if ((parameters.SortBy.Count == 1) && ((parameters.SortBy[0] as SortByScore) != null))
			{
				return QueryDocumentsUnsorted(clause, true, parameters.Skip, parameters.Top);
			}
			return QueryDocumentsSorted(clause, parameters.SortBy, parameters.Skip, parameters.Top);
		}

		private int[] QueryDocumentsUnsorted(QueryClause clause, bool scoreOrder, int skip, int top)
		{
			if (skip < 0) skip = 0;

			// Without a clause the live documents are listed directly, skipping deleted ones;
			// LiveDocs is null when nothing is deleted. For example, 10 live documents with skip 3
			// and top 5 give amount 5, which is the ids of the 4th to 8th live documents.
			if (clause == null)
			{
				int amount = Math.Min(reader.NumDocs - skip, top > 0 ? top : int.MaxValue);
				IBits liveDocs = this.reader.LiveDocs;
				int[] documents = new int[amount];
				int skipCounter = 0;
				int docIndex = 0;
				for (int i = 0; i < amount;)
				{
					if (liveDocs == null || liveDocs.Get(docIndex))
					{
						skipCounter++;
						if (skipCounter > skip)
						{
							documents[i] = docIndex;
							i++;
						}
					}
					docIndex++;
				}
				return documents;
			}
			else
			{
				Query query = queryBuilder.Create(clause);
				// The sum is taken as a long so that skip plus a large top cannot overflow; e.g.
				// skip 5 with top int.MaxValue is capped at NumDocs.
				int maxResults = (top <= 0) || ((skip + (long)top) > this.reader.NumDocs) ? this.reader.NumDocs : skip + top;
				LuceneCollector collector = LuceneCollector.Create(scoreOrder, maxResults);
				this.searcher.Search(query, collector);
				return collector.GetDocuments(skip);
			}
		}

		private int[] QueryDocumentsSorted(QueryClause clause, IList<SortBy> sortBy, int skip, int top)
		{
			if (skip < 0) skip = 0;
			// A top of 0 or less means no limit, so the maxResults check below never sees a
			// non-positive top.
			if (top <= 0) top = int.MaxValue;
			Query query = (clause == null) ? new MatchAllDocsQuery() : queryBuilder.Create(clause);
			SortField[] sortFields = new SortField[sortBy.Count];
			for (int i = 0; i < sortBy.Count; i++)
			{
				SortBy option = sortBy[i];
				SortByField sortByField;
				if ((sortByField = option as SortByField) != null)
				{
					// Lucene 4.8 sorts string terms by their UTF-8 bytes and has no culture-aware
					// sort field, so the culture of the option is not applied.
					sortFields[i] = new SortField(sortByField.Name, SortFieldType.STRING, sortByField.Reverse);
				}
				else if (option is SortByScore)
				{
					sortFields[i] = SortField.FIELD_SCORE;
				}
				else
				{
					throw new Exception("Invalid sort option of type " + option.GetType().FullName);
				}
			}
			Sort sort = new Sort(sortFields);
			int maxResults = (top <= 0) || ((skip + (long)top) > reader.NumDocs) ? reader.NumDocs : skip + top;
			TopFieldDocs topDocs = this.searcher.Search(query, null, maxResults, sort);
			ScoreDoc[] scoreDocs = topDocs.ScoreDocs;
			// Only the hits after skip are copied, at most top of them. For example, 7 hits with
			// skip 5 and top 10 give the documents from scoreDocs[5] and scoreDocs[6], and a skip
			// past all hits gives an empty array.
			int documentAmount = Math.Max(0, Math.Min(top, topDocs.TotalHits - skip));
			int[] documents = new int[documentAmount];
			for (int i = 0, j = skip; i < documentAmount; i++, j++)
			{
				documents[i] = scoreDocs[j].Doc;
			}
			return documents;
		}

		/// <summary>
		/// User data of the commit this reader opened, so values committed after it opened are not
		/// seen.
		/// </summary>
		public IReadOnlyDictionary<string, string> UserData
		{
			get { return new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(this.directoryReader.IndexCommit.UserData); }
		}

		public ICollection<string> GetFieldNames()
		{
			return reader.FieldInfos.Select(f => f.Name).ToList();
		}

		public IReadOnlyList<ILuceneReaderDocument> QueryDocuments(QueryClause clause, QueryParameters parameters)
		{
			int[] documents = QueryDocumentsInternal(clause, parameters);
			return new LuceneReaderDocumentList(this, documents, parameters?.Preloaded);
		}

		public async Task<IReadOnlyList<ILuceneReaderDocument>> QueryDocumentsAsync(QueryClause clause, QueryParameters parameters)
		{
			return await Task.Run(() =>
			{
				return this.QueryDocuments(clause, parameters);
			});
		}

		/// <summary>
		/// All matches are found once, unsorted and unpaged, and each field's occurrence list
		/// shares that same array.
		/// </summary>
		public ILuceneOccurrences[] QueryOccurrences(QueryClause clause, string[] fields)
		{
			if (fields == null) throw new ArgumentNullException(nameof(fields));
			int[] matches = QueryDocumentsInternal(clause, null);
			ILuceneOccurrences[] result = new ILuceneOccurrences[fields.Length];
			for (int i = 0; i < result.Length; i++)
			{
				result[i] = new LuceneOccurrences(this, fields[i], matches);
			}
			return result;
		}

		public async Task<ILuceneOccurrences[]> QueryOccurrencesAsync(QueryClause clause, string[] fields)
		{
			return await Task.Run(() =>
			{
				return this.QueryOccurrences(clause, fields);
			});
		}

		/// <summary>
		/// NumDocs excludes deleted documents.
		/// </summary>
		public int QueryCount(QueryClause clause)
		{
			if (clause == null)
			{
				return reader.NumDocs;
			}
			Query query = this.queryBuilder.Create(clause);
			LuceneCounter counter = new LuceneCounter();
			this.searcher.Search(query, counter);
			return counter.Count;
		}

		public async Task<int> QueryCountAsync(QueryClause clause)
		{
			return await Task.Run(() =>
			{
				return this.QueryCount(clause);
			});
		}

		private LuceneOccurrence[] QuerySuggestionsInternal(QueryClause clause, SuggestionParameters parameters, string search, CancellationToken token)
		{
			Query query = (clause == null) ? null : queryBuilder.Create(clause);
			SuggestionSeeker seeker = new SuggestionSeeker(this.reader, parameters);
			return seeker.GetSuggestions(query, search, token);
		}

		public LuceneOccurrence[] QuerySuggestions(QueryClause clause, SuggestionParameters parameters, string search)
		{
			return QuerySuggestionsInternal(clause, parameters, search, CancellationToken.None);
		}

		public async Task<LuceneOccurrence[]> QuerySuggestionsAsync(QueryClause clause, SuggestionParameters parameters, string search)
		{
			return await Task.Run(() =>
			{
				return this.QuerySuggestionsInternal(clause, parameters, search, CancellationToken.None);
			});
		}

		/// <summary>
		/// The token cancels the task if it has not started yet and is also passed to the
		/// suggestion search.
		/// </summary>
		public async Task<LuceneOccurrence[]> QuerySuggestionsAsync(QueryClause clause, SuggestionParameters parameters, string search, CancellationToken token)
		{
			return await Task.Run(() =>
			{
				return this.QuerySuggestionsInternal(clause, parameters, search, token);
			}, token);
		}

		/// <summary>
		/// False once a commit has changed the index since this reader opened; LuceneIndex uses it
		/// to refresh the cached reader when maxAge is 0.
		/// </summary>
		internal bool IsCurrent()
		{
			return this.directoryReader.IsCurrent();
		}
	}
}
