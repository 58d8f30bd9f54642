/*
 * Returns the LuceneIndexFactory that the app uses to create its indexes.
 */
using Oblanor.Storage.Index.Provider;

namespace norvilor.BTApp.Foundation.Interfaces
{
    public interface ILuceneIndexFactoryResolver
    {
        LuceneIndexFactory LuceneIndexFactory();
    }
}
