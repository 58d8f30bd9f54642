/*
 * Hands LuceneDataManager, through DependencyService, a new LuceneIndexFactory on each call for
 * creating directory indices.
 */
using Oblanor.Storage.Index.Api;
using Oblanor.Storage.Index.Provider;
using norvilor.BTApp.Foundation.Interfaces;

namespace norvilor.BTApp.Foundation.DataStorage
{
    public class LuceneIndexFactoryResolver : ILuceneIndexFactoryResolver
    {
        public LuceneIndexFactory LuceneIndexFactory()
        {
            return new LuceneIndexFactory();
        }
    }
}
