/*
 * Asynchronously merges a source identified by Zalvevel application id into a target identified by
 * MAC address, for a given user context, with optional cancellation.
 */
using norvilor.BTApp.Foundation.Models;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface IMergeService
    {
        Task PerformMergeAsync(IUserContext userContext, int sourceZalvevelAppId, string targetMacAddress, CancellationToken cancellationToken = default);
    }
}
