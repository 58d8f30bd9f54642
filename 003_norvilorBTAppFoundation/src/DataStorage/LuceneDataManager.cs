/*
 * Owns the process-wide set of on-disk Lucene indices. Under a lock, Initialize opens or creates
 * one directory index per LuceneIndexConfig under userDir/indices, optimizes them and deletes
 * leftover folders. It then stores the single instance and raises OnIndicesInitialized.
 * Data-access classes go through Shared for readers and writers; the index is chosen from a type's
 * LuceneIndexConfigRef attribute, and that choice is cached per type. ShutDown optimizes and
 * clears the instance so Initialize can run again, and Kill deletes the whole folder only while
 * nothing is initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Oblanor.Storage.Index.Api;
using Oblanor.Storage.Index.Provider;
using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

namespace norvilor.BTApp.Foundation.DataStorage
{
    public class LuceneDataManager
    {
        #region Event-Definition


        public delegate void IndicesInitializedHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised from the Shared setter inside Initialize's lock, so handlers run synchronously on
        /// the initializing thread and hold off Kill and other Initialize calls until they return.
        /// </summary>
        public static event IndicesInitializedHandler OnIndicesInitialized;


        #endregion


        #region Static Members


        private static LuceneDataManager S_shared;

        /// <summary>
        /// E.g. userDir "/data/u" gives "/data/u/indices".
        /// </summary>
        public static string IndexStorageFolderPath(string userDir)
        {
            return Path.Combine(userDir, "indices");
        }

        /// <summary>
        /// Read without the lock, so it only reports the state at that moment.
        /// </summary>
        public static bool IsInitialized => S_shared != null;


        /// <summary>
        /// The getter throws until Initialize has run, and the setter accepts a single non-null
        /// value only. ShutDown clears the backing field directly, which lets a later Initialize
        /// set it again.
        /// </summary>
        internal static LuceneDataManager Shared
        {
            get
            {
                if (S_shared == null)
                {
                    throw new InvalidOperationException("You must first call static method 'Initialize' before 'Shared' is accessible.");
                }
                return S_shared;
            }
            private set
            {
                if (value == null)
                {
                    throw new InvalidOperationException("Setter should only be called with non-null value.");
                }
                if (S_shared != null)
                {
                    throw new InvalidOperationException("LuceneDataManager must only be initialized once!");
                }

                S_shared = value;

                OnIndicesInitialized?.Invoke(S_shared, new EventArgs());
            }
        }


        /// <summary>
        /// Refuses while initialized, since the indices are then open. Deletes every index folder
        /// for all languages and data versions.
        /// </summary>
        public static void Kill(string userDir)
        {
            lock (initializationLock)
            {
                if (IsInitialized)
                {
                    throw new InvalidOperationException("Must not try toi delete a Lucene index that is already in use!");
                }

                //Delete the whole folder and all content
                var io = DependencyService.Get<IIO>();
                var indexStorageFolderPath = IndexStorageFolderPath(userDir);
                if (io.DirectoryExists(indexStorageFolderPath))
                {
                    io.DeleteDirectory(indexStorageFolderPath);
                }
            }
        }


        /// <summary>
        /// A second call while initialized does nothing, even with another language or userDir; the
        /// existing instance and its language stay until ShutDown.
        /// </summary>
        public static void Initialize(string language, string userDir, bool preInitSyncDataIndex = true, bool skipCleanup = false)
        {
            #region Non-Thread-Safe-Version-Comment
            //Initializing the Lucene database is not thread-safe!

            //Thread 01 -> Creates the Lucene database. Database not yet finished, so other threads could use a corrupted database.
            //Thread 02 -> Will find an index folder, but because the database is not completely initialized, will fail!

            //Possible Solution: Lock this section of code.
            #endregion

            lock (initializationLock)
            {
                if (!IsInitialized)
                {
                    var newIndices = CreateOrOpenIndices(IndexStorageFolderPath(userDir), language, preInitSyncDataIndex, skipCleanup);
                    LuceneDataManager.Shared = new LuceneDataManager(language, newIndices);
                }
            }
        }


        /// <summary>
        /// Throws via Shared when not initialized. Once the reference is cleared, IsInitialized is
        /// false and Kill or Initialize may run.
        /// </summary>
        public static void ShutDown()
        {
            OptimizeIndices(Shared.Indices.Values);
            S_shared = null;
        }
                

        #endregion


        #region Instance-Members


        /// <summary>
        /// Guards the cache of already resolved Type<->LuceneIndex pairs.
        /// </summary>
        private object indexCacheLock = new object();


        #endregion


        //Note: This might be a problem on multithread access. Considering just always creating a new LuceneIndexWriter for each LuceneDataAccess-method call
        //http://stackoverflow.com/questions/15981578/lucene-file-or-index-corrupted
        //http://lucene.apache.org/core/3_0_3/api/core/org/apache/lucene/store/FSDirectory.html

        #region Model-Index-Resolving
        
        
        private static string ResolveIndexFolderName(LuceneIndexConfig config, string language)
        {
            // E.g. id UserDataIndex with GlobalDataVersion 1 gives "userdataindex_1", and a
            // language-dependent config with language "DE" would add "_de". Raising
            // GlobalDataVersion therefore yields new folder names, and the cleanup in
            // CreateOrOpenIndices removes the old folders.
            return config.Id.ToString().ToLower() + "_" + StaticLuceneConfig.GlobalDataVersion.ToString(CultureInfo.InvariantCulture) + (config.DependsOnLanguage ? "_" + language.ToLower() : string.Empty);
        }


        private static Dictionary<LuceneIndexConfigId, ILuceneIndex> CreateOrOpenIndices(string indexStorageFolderPath, string language, bool preInitSyncDataIndex, bool skipCleanup)
        {
            var io = DependencyService.Get<IIO>();
            if (!io.DirectoryExists(indexStorageFolderPath))
            {
                io.CreateDirectory(indexStorageFolderPath, true);
            }

            var indexFolderNamesInUse = new List<string>();
            var retVal = new Dictionary<LuceneIndexConfigId, ILuceneIndex>();
            var luceneIndexFactory = DependencyService.Get<ILuceneIndexFactoryResolver>().LuceneIndexFactory();

            foreach (var config in LuceneIndexConfig.Configs.Values)
            {
                var indexFolderName = ResolveIndexFolderName(config, language);
                indexFolderNamesInUse.Add(indexFolderName);

                var luceneIndex = luceneIndexFactory.CreateDirectoryIndex(Path.Combine(indexStorageFolderPath, indexFolderName));
                // A new index is created on disk by opening and disposing a writer, so each
                // configured index exists before any reader is requested.
                if (!luceneIndex.IndexExists)
                {
                    using (var luceneIndexWriter = luceneIndex.CreateIndexWriter())
                    {

                    }
                }
                retVal.Add(config.Id, luceneIndex);
            }

            OptimizeIndices(retVal.Values);

            if (!skipCleanup)
            {
                //Delete all index folders in the index folder folder that are not used by the current version
                foreach (var folderPath in io.GetFoldersInDirectory(indexStorageFolderPath).Where(indexFolderPath => !indexFolderNamesInUse.Any(indexInUseFolderName => indexFolderPath.EndsWith(indexInUseFolderName))))
                {
                    io.DeleteDirectory(folderPath);
                }
            }

            return retVal;
        }


        private static void OptimizeIndices(IEnumerable<ILuceneIndex> indices)
        {
            //Optimize all existing indices
            foreach (var luceneIndex in indices)
            {
                // Skips indices that have no data on disk.
                if (luceneIndex.IndexExists)
                {
                    luceneIndex.Optimize();
                }
            }
        }


        #endregion
        #region Setup-LuceneDataManager

        /// <summary>
        /// Shared by Initialize and Kill, so deleting the folder cannot overlap the creation of the
        /// indices.
        /// </summary>
        private static object initializationLock = new object();
        

        private LuceneDataManager(string language, Dictionary<LuceneIndexConfigId, ILuceneIndex> indices)
        {
            this.Language = language;
            this.Indices = indices;
            this.TypeIndexDict = new Dictionary<Type, ILuceneIndex>();
        }


        #endregion


        #region LuceneDataManager-Logic


        public string Language { get; private set; }
        private Dictionary<LuceneIndexConfigId, ILuceneIndex> Indices { get; set; }
        /// <summary>
        /// Cache of type-to-index resolutions, guarded by indexCacheLock; Indices itself is only
        /// assigned in the constructor and is read afterwards.
        /// </summary>
        private Dictionary<Type, ILuceneIndex> TypeIndexDict { get; set; }


        /// <summary>
        /// Reads the attribute once per type and caches the result. Throws when the type lacks
        /// LuceneIndexConfigRef or when its id has no opened index; failures are not cached, so
        /// every later call throws again.
        /// </summary>
        private ILuceneIndex ResolveIndex(Type type)
        {
            ILuceneIndex retVal;
            lock(indexCacheLock)
            {
                if (!TypeIndexDict.TryGetValue(type, out retVal))
                {
                    var attribute = DependencyService.Get<IReflection>().GetAttribute<LuceneIndexConfigRef>(type);
                    if (attribute == null)
                    {
                        throw new InvalidOperationException($"The passed Type '{type.Name}' does not have a LuceneIndexConfigRef-Attribute.");
                    }

                    if (!Indices.TryGetValue(attribute.LuceneIndexConfigId, out retVal))
                    {
                        throw new InvalidOperationException($"There is no index resolved Index-ID '{attribute.LuceneIndexConfigId.ToString()}'.");
                    }

                    TypeIndexDict.Add(type, retVal);
                }
            }
            return retVal;
        }


        /// <summary>
        /// Reads Indices without a lock, since it is not changed after construction.
        /// </summary>
        private ILuceneIndex ResolveIndex(LuceneIndexConfigId indexConfigId)
        {
            ILuceneIndex retVal;
            if (!Indices.TryGetValue(indexConfigId, out retVal))
            {
                throw new InvalidOperationException($"There is no index resolved Index-ID '{indexConfigId.ToString()}'.");
            }

            return retVal;
        }


        internal ILuceneIndexReader GetReader(Type type)
        {
            // The caller owns the returned reader and disposes it, as the access classes do with
            // using.
            return ResolveIndex(type).CreateIndexReader(0);
        }


        internal ILuceneIndexWriter GetWriter(LuceneIndexConfigId indexConfigId)
        {
            // Writers use the ten-second timeout from StaticLuceneConfig, and the caller disposes
            // them.
            return ResolveIndex(indexConfigId).CreateIndexWriter(StaticLuceneConfig.LuceneIndexWriterTimeout);
        }


        internal ILuceneIndexWriter GetWriter(Type type)
        {
            return ResolveIndex(type).CreateIndexWriter(StaticLuceneConfig.LuceneIndexWriterTimeout);
        }


        /// <summary>
        /// Static and independent of Initialize, it yields the same folder name that
        /// CreateOrOpenIndices uses; an id missing from Configs throws KeyNotFoundException.
        /// </summary>
        public static string IndexFolderName(LuceneIndexConfigId indexConfigId, string language)
        {
            var config = LuceneIndexConfig.Configs[indexConfigId];

            return ResolveIndexFolderName(config, language);
        }

        public static string IndexFolderPath(LuceneIndexConfigId indexConfigId, string language, string userDir)
        {
            return Path.Combine(IndexStorageFolderPath(userDir), IndexFolderName(indexConfigId, language));
        }


        #endregion
    }
}
