/*
 * Sets out the contract for syncing lubricators for a user context. A full run reports progress
 * and returns a SynchronizationProcessSummary. Other calls send one lubricator or fetch one by MAC
 * address. The stage enum names the phases a progress report can carry.
 */
using norvilor.BTApp.Foundation.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public enum SynchronizationProcessStage
    {
        Preparing,
        SendingData,
        RetrievingData,
        RetrievingPictures
    }

    public interface ISynchronizationService
    {
        /// <summary>
        /// includePictures controls whether pictures are part of the run, and this call requires a
        /// cancellation token, unlike the single-item calls.
        /// </summary>
        Task<SynchronizationProcessSummary> PerformSynchronizationAsync(IUserContext userContext, bool includePictures, IProgress<SynchronizationProgressReport> progress, CancellationToken cancellationToken);

        Task SendLubricatorAsync(IUserContext userContext, Lubricator lubricator, CancellationToken cancellationToken = default);

        Task<Lubricator> RetrieveLubricatorByMacAddressAsync(IUserContext userContext, string macAddress, CancellationToken cancellationToken = default);
    }
}
