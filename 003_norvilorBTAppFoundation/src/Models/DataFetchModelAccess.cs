using Oblanor.Storage.Index.Api;
using norvilor.BTApp.Foundation.DataStorage;

namespace norvilor.BTApp.Foundation.Models
{
    /// <summary>
    /// Keeps the one sort and search model (id "default"). It is loaded on first access and
    /// written by Save.
    /// </summary>
    public static class DataFetchModelAccess
    {
        private static readonly object syncRoot = new object();

        private static DataFetchModel currentInstance;

        /// <summary>
        /// If none is stored, a new DataFetchModel is returned, and it is only written once Save is
        /// called.
        /// </summary>
        public static DataFetchModel Current
        {
            get
            {
                lock (syncRoot)
                {
                    if (currentInstance == null)
                    {
                        using (ILuceneIndexReader luceneIndexReader = LuceneDataManager.Shared.GetReader(typeof(DataFetchModel)))
                        {
                            currentInstance = LuceneDataAccess.Get<DataFetchModel>(luceneIndexReader, DataFetchModel.DefaultId) ?? new DataFetchModel();
                        }
                    }

                    return currentInstance;
                }
            }
        }

        public static void Save()
        {
            lock (syncRoot)
            {
                using (ILuceneIndexWriter luceneIndexWriter = LuceneDataManager.Shared.GetWriter(typeof(DataFetchModel)))
                {
                    // Save only if the model was at some point loaded.
                    if (currentInstance != null)
                    {
                        LuceneDataAccess.InsertOrReplace(luceneIndexWriter, currentInstance);
                    }
                }
            }
        }
    }
}
