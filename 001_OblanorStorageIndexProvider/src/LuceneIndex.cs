/*
 * Wraps one Lucene directory and hands out shared readers and at most one writer at a time.
 * CreateIndexReader keeps one cached LuceneIndexReader and replaces it when it is stale. Every
 * caller gets a wrapper holding its own reference, so a replaced reader stays open until its last
 * wrapper is disposed. The writer is guarded by a semaphore that CreateIndexWriter takes and
 * passes to the LuceneIndexWriter. Per-culture stop word sets feed the analyzers, and field access
 * counts are shared with every reader for preloading.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Oblanor.Storage.Index.Api;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Index;
using Lucene.Net.Store;
using System;
using System.Linq;
using System.Threading;
using System.Globalization;

namespace Oblanor.Storage.Index.Provider
{
	internal sealed class LuceneIndex : ILuceneIndex
	{
		public const string USER_DATA_MODIFIED = "modified";
		public const string USER_DATA_OPTIMIZED = "optimized";
		public const string USER_DATA_CHANGE_TRACKING_VERSION = "change_tracking_version";
		public const Lucene.Net.Util.LuceneVersion LUCENE_VERSION = Lucene.Net.Util.LuceneVersion.LUCENE_48;

		/// <summary>
		/// Access count per field, shared by all readers of this index; readers add one on each
		/// field-index lookup and preload the most used fields.
		/// </summary>
		private readonly ConcurrentDictionary<string, int> fieldCacheAccessStatistics;
		/// <summary>
		/// Read-only stop word sets keyed by culture name; analyzers look them up with
		/// parent-culture fallback.
		/// </summary>
		private readonly ConcurrentDictionary<string, CharArraySet> stopWordSets;
		private readonly Directory directory;

		private bool disposed;
		private readonly SemaphoreSlim indexReaderLock = new SemaphoreSlim(initialCount: 1);
		/// <summary>
		/// Taken when a writer is handed out and passed on to that writer; this class releases it
		/// only when creating the writer fails.
		/// </summary>
		private readonly SemaphoreSlim indexWriterLock = new SemaphoreSlim(initialCount: 1);

		/// <summary>
		/// Cached reader; this index holds one reference to it, and each wrapper given out holds
		/// one more.
		/// </summary>
		private LuceneIndexReader reader;
		private LuceneIndexWriter writer;

		internal LuceneIndex(Directory directory)
		{
			this.directory = directory;

			// initialize fields
			this.fieldCacheAccessStatistics = new ConcurrentDictionary<string, int>();
			this.stopWordSets = new ConcurrentDictionary<string, CharArraySet>();

			this.reader = null;
		}

		/// <summary>
		/// A null set removes the entry for the culture. Any other set is copied into a
		/// case-insensitive CharArraySet unless it already is one, and is stored as a read-only
		/// view so callers of GetStopWords cannot change the set that analyzers share.
		/// </summary>
		public void SetStopWords(CultureInfo culture, ISet<string> words)
		{
			if (culture == null) throw new ArgumentNullException("culture");

			CharArraySet tmp = null;
			if (words == null)
			{
				this.stopWordSets.TryRemove(culture.Name, out tmp);
				return;
			}
			CharArraySet stopWords = words as CharArraySet;
			if (stopWords == null)
			{
				stopWords = new CharArraySet(LUCENE_VERSION, words.Count, true);
				stopWords.UnionWith(words);
			}
			if (!stopWords.IsReadOnly)
			{
				stopWords = stopWords.AsReadOnly();
			}
			this.stopWordSets[culture.Name] = stopWords;
		}

		/// <summary>
		/// Exact lookup by culture name with no parent fallback; returns null when no set is stored
		/// for that culture.
		/// </summary>
		public ISet<string> GetStopWords(CultureInfo culture)
		{
			CharArraySet rc = null;
			if (this.stopWordSets.TryGetValue(culture.Name, out rc))
			{
				return rc;
			}
			return null;
		}

		public IEnumerable<CultureInfo> GetStopWordCultures()
		{
			foreach (string name in this.stopWordSets.Keys)
			{
				yield return new CultureInfo(name);
			}
		}

		/// <summary>
		/// Walks from the culture to its parents until a set is found, e.g. de-CH, then de, then
		/// the invariant culture. The explicit stop is needed because the invariant culture is its
		/// own parent, so the loop would never end. A null culture or no match gives the empty set,
		/// so the analyzer removes no stop words.
		/// </summary>
		private CharArraySet GetStopWordsFallBack(CultureInfo culture)
		{
			while (culture != null)
			{
				CharArraySet rc = null;
				if (this.stopWordSets.TryGetValue(culture.Name, out rc))
				{
					return rc;
				}
				if (culture == CultureInfo.InvariantCulture) break;
				culture = culture.Parent;
			}
			return CharArraySet.Empty;

		}

		public bool IndexExists
		{
			get { return DirectoryReader.IndexExists(this.Directory); }
		}

		public bool IsLocked
		{
			get { return IndexWriter.IsLocked(this.directory); }
		}

		internal ConcurrentDictionary<string, int> StringIndexAccessStatistics
		{
			get { return this.fieldCacheAccessStatistics; }
		}

		public Directory Directory
		{
			get { return this.directory; }
		}

		public event IndexModifiedEventHandler IndexModified;

		public Analyzer CreateAnalyzer()
		{
			return CreateAnalyzer(null);
		}

		public Analyzer CreateAnalyzer(CultureInfo culture)
		{
			CharArraySet stopWords = GetStopWordsFallBack(culture);
			return new StandardAnalyzer(LUCENE_VERSION, stopWords);
		}

		/// <summary>
		/// Copying the delegate first means an unsubscribe that lands between the null check and
		/// the call cannot cause a NullReferenceException.
		/// </summary>
		internal void OnIndexModified()
		{
			var handler = this.IndexModified;
			if (handler != null)
			{
				handler(this, new IndexModifiedEventArgs());
			}
		}

		public ILuceneIndexWriter CreateIndexWriter()
		{
			return CreateIndexWriter(TimeSpan.Zero);
		}

		public ILuceneIndexWriter CreateIndexWriter(TimeSpan timeout)
		{
			CheckUnDisposed();
			bool sync = this.indexWriterLock.Wait(timeout);
			return CreateIndexWriterInternal(sync, timeout);
		}

		public async Task<ILuceneIndexWriter> CreateIndexWriterAsync()
		{
			return await CreateIndexWriterAsync(TimeSpan.Zero);
		}

		public async Task<ILuceneIndexWriter> CreateIndexWriterAsync(TimeSpan timeout)
		{
			CheckUnDisposed();
			bool sync = await this.indexWriterLock.WaitAsync(timeout);
			return CreateIndexWriterInternal(sync, timeout);
		}

		/// <summary>
		/// Throws TimeoutException only when a positive timeout ran out; otherwise it throws the
		/// plain exception. On success the semaphore stays taken and belongs to the returned
		/// writer. The catch releases it on any failure, including the throw for a writer that is
		/// still undisposed, so a failed call does not leave the lock held.
		/// </summary>
		private ILuceneIndexWriter CreateIndexWriterInternal(bool locked, TimeSpan timeout)
		{
			CheckUnDisposed();
			if (!locked)
			{
				if (timeout > TimeSpan.Zero) throw new TimeoutException("Timeout waiting for an index writer");
				throw new Exception("An index writer still exists");
			}
			try
			{
				if ((this.writer == null) || this.writer.IsDisposed)
				{
					this.writer = new LuceneIndexWriter(this, this.indexWriterLock);
					return this.writer;
				}
				throw new Exception("An index writer still exists");
			}
			catch
			{
				this.indexWriterLock.Release();
				throw;
			}
		}

		public ILuceneIndexReader CreateIndexReader(int maxAge = 0)
		{
			this.indexReaderLock.Wait();
			try
			{
				return CreateIndexReaderInternal(maxAge);
			}
			finally
			{
				this.indexReaderLock.Release();
			}
		}

		public async Task<ILuceneIndexReader> CreateIndexReaderAsync(int maxAge = 0)
		{
			await this.indexReaderLock.WaitAsync();
			try
			{
				return CreateIndexReaderInternal(maxAge);
			}
			finally
			{
				this.indexReaderLock.Release();
			}
		}

		/// <summary>
		/// maxAge is in milliseconds. With 0, the cached reader is replaced as soon as a commit has
		/// made it stale. With a positive age it is replaced only once it is older than that: with
		/// maxAge 5000, a reader opened 6 seconds ago is refreshed even if nothing changed, while
		/// one opened 3 seconds ago is reused even if stale.
		/// </summary>
		private ILuceneIndexReader CreateIndexReaderInternal(int maxAge = 0)
		{
			if (maxAge < 0)
			{
				throw new ArgumentException("Age must be >= 0", nameof(maxAge));
			}
			CheckUnDisposed();
			bool refresh = false;
			if ((this.reader == null) || this.reader.IsDisposed())
			{
				refresh = true;
			}
			else if (maxAge == 0)
			{
				if (!this.reader.IsCurrent())
				{
					refresh = true;
				}
			}
			else
			{
				refresh = this.reader.Created.AddMilliseconds(maxAge) < DateTime.UtcNow;
			}
			if (refresh)
			{
				// Drops only this index's reference; readers still held by wrappers stay open
				// until those wrappers are disposed.
				if (this.reader != null)
				{
					this.reader.DecrementReferences();
				}
				// Opened with preload false, so the most used field indexes load on a background
				// task and this call does not wait for them.
				this.reader = LuceneIndexReader.Create(this, false);
			}
			return new LuceneIndexReaderWrapper(this.reader);
		}

		internal static string CreateTimeStamp()
		{
			return DateTime.UtcNow.ToString("o");
		}

		/// <summary>
		/// Reads the user data of the latest commit straight from the directory, not from the
		/// cached reader; gives null when there is no index or no such key.
		/// </summary>
		private string ReadUserData(string key)
		{
			string value = null;
			if (DirectoryReader.IndexExists(this.Directory))
			{
				SegmentInfos segmentInfos = new SegmentInfos();
				segmentInfos.Read(this.directory);
				IDictionary<string, string> userData = segmentInfos.UserData;
				if (userData != null)
				{
					userData.TryGetValue(key, out value);
				}
			}
			return value;
		}

		/// <summary>
		/// Gives DateTime.MinValue when the key is missing or cannot be parsed.
		/// </summary>
		private DateTime ReadTimeStamp(string key)
		{
			DateTime value = DateTime.MinValue;
			string sValue = ReadUserData(key);
			if (!String.IsNullOrEmpty(sValue) && DateTime.TryParse(sValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out value))
			{
				value = value.ToUniversalTime();
			}
			return value;
		}

		private long? ReadLong(string key)
		{
			long? value = default(long?);
			string sValue = ReadUserData(key);
			if (!String.IsNullOrEmpty(sValue))
			{
				long parsed = 0;
				if (long.TryParse(sValue, out parsed))
				{
					value = parsed;
				}
			}
			return value;
		}

		public DateTime GetLastModified()
		{
			return ReadTimeStamp(USER_DATA_MODIFIED);
		}

		public DateTime GetLastOptimized()
		{
			return ReadTimeStamp(USER_DATA_OPTIMIZED);
		}

		public long? GetChangeTrackingVersion()
		{
			return ReadLong(USER_DATA_CHANGE_TRACKING_VERSION);
		}

		public void Optimize()
		{
			CheckUnDisposed();
			using (Analyzer analyser = CreateAnalyzer())
			{
				// The open mode APPEND opens an existing index, so this fails when none exists
				// yet.
				using (IndexWriter indexWriter = new IndexWriter(this.Directory, new IndexWriterConfig(LUCENE_VERSION, analyser) { OpenMode = OpenMode.APPEND }))
				{
					// SetCommitData replaces the whole map, so the existing entries, such as the
					// modified time and the change-tracking version, are copied first and only the
					// optimized time is added.
					IDictionary<string, string> newUserData = new Dictionary<string, string>(indexWriter.CommitData);
					newUserData[USER_DATA_OPTIMIZED] = CreateTimeStamp();
					indexWriter.ForceMerge(1);
					indexWriter.SetCommitData(newUserData);
					indexWriter.Commit();
				}
			}
		}

		public async Task OptimizeAsync()
		{
			await Task.Run(() =>
			{
				this.Optimize();
			});
		}

		private void CheckUnDisposed()
		{
			if (this.disposed)
			{
				throw new ObjectDisposedException("LuceneIndex");
			}
		}

		public bool IsDisposed
		{
			get { return this.disposed; }
		}

		public void Dispose()
		{
			if (!this.disposed)
			{
				this.disposed = true;

				if (this.writer != null)
				{
					this.writer.Dispose();
				}
				if (this.reader != null)
				{
					this.reader.DecrementReferences();
				}
				if (this.directory != null)
				{
					this.directory.Dispose();
				}
			}
		}
	}
}
