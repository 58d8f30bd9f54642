/*
 * IMergeService implementation that performs no merge: PerformMergeAsync ignores all its arguments
 * and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation.Models;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class FakeMergeService : IMergeService
    {
        public Task PerformMergeAsync(IUserContext userContext, int sourceZalvevelAppId, string targetMacAddress, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }
    }
}
