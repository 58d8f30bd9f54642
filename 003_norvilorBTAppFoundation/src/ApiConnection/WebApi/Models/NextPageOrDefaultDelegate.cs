/*
 * Delegate that asynchronously fetches a PagedResult of reference-type items, with an optional
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
    public delegate Task<PagedResult<T>> NextPageOrDefaultDelegate<T>(CancellationToken cancellationToken = default) where T : class;
}
