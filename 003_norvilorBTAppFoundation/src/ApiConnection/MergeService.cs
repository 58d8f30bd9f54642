/*
 * Links a local lubricator that has a ZALVEVEL app id but no MAC address to a local lubricator
 * that is identified by MAC address, on both the server and the device. PerformMergeAsync first
 * checks both local records, then pushes the target to the server and reloads it. It then asks the
 * server which user application owns the MAC and, if that is another application, merges the
 * source application into it on the server. Only after these steps does it delete the local source
 * and pull the target back through the synchronization service. Any failed check throws before the
 * local delete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation.ApiConnection.WebApi;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;
using norvilor.BTApp.Foundation.Models;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <inheritdoc />
    public class MergeService : IMergeService
    {
        #region private fields

        /// <summary>
        /// A factory rather than a client instance, so each merge creates its own client and
        /// disposes it at the end.
        /// </summary>
        private readonly Func<IZalvevelApiClient> apiClientFactory;
        private readonly ILubricatorRepository repository;
        private readonly ISynchronizationService synchronizationService;
        private readonly ILogger logger;

        #endregion

        #region constructor

        /// <summary>
        /// All four dependencies are required; null throws at construction rather than midway
        /// through a merge.
        /// </summary>
        public MergeService(Func<IZalvevelApiClient> apiClientFactory, ILubricatorRepository repository, ISynchronizationService synchronizationService, ILogger logger)
        {
            this.apiClientFactory = apiClientFactory ?? throw new ArgumentNullException(nameof(apiClientFactory));
            this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
            this.synchronizationService = synchronizationService ?? throw new ArgumentNullException(nameof(synchronizationService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion

        #region public methods

        public async Task PerformMergeAsync(IUserContext userContext, int sourceZalvevelAppId, string targetMacAddress, CancellationToken cancellationToken = default)
        {
            if (userContext == null)
            {
                throw new ArgumentNullException(nameof(userContext));
            }

            if (targetMacAddress == null)
            {
                throw new ArgumentNullException(nameof(targetMacAddress));
            }

            if (targetMacAddress.Length == 0)
            {
                throw new ArgumentException("Value must not be empty.", nameof(targetMacAddress));
            }
            // The client lives for the whole merge, and is disposed even when a check below
            // throws.
            using (var client = apiClientFactory())
            {
                var sourceLubricator = repository.FindByZalvevelAppId(sourceZalvevelAppId);

                if (sourceLubricator == null)
                {
                    throw new InvalidOperationException($"Source lubrictor with ZALVEVEL ID \"{sourceZalvevelAppId}\" not found in database.");
                }

                // The error text treats Id as the MAC address, so a source counts as unlinked only
                // when Id is null or empty.
                if (!string.IsNullOrEmpty(sourceLubricator.Id))
                {
                    throw new InvalidOperationException($"Source lubrictor with ZALVEVEL ID \"{sourceZalvevelAppId}\" is not unlinked (MAC address = \"{sourceLubricator.Id}\").");
                }

                var targetLubricator = repository.FindByMacAddress(targetMacAddress);
               
                if (targetLubricator == null)
                {
                    throw new InvalidOperationException("Target lubrictor with MAC address \"" + targetMacAddress + "\" not found in database.");
                }

                // Both sides are checked for conflicts before anything is sent, so a rejected
                // merge leaves server and database untouched.
                if (sourceLubricator.InConflict)
                {
                    throw new InvalidOperationException("Cannot merge a lubricator that is in conflict (source).");
                }

                if (targetLubricator.InConflict)
                {
                    throw new InvalidOperationException("Cannot merge a lubricator that is in conflict (target).");
                }

                // Send the target lubricator to the server first in case it has been modified locally.
                await synchronizationService.SendLubricatorAsync(userContext, targetLubricator, cancellationToken);

                // fetch lubricator again after synchronization to make sure we have local changes applied.
                targetLubricator = repository.FindByMacAddress(targetMacAddress);

                // The reload after sending must still find the target and must not have become
                // conflicted by the send.
                if (targetLubricator == null)
                {
                    throw new InvalidOperationException("Target lubrictor with MAC address \"" + targetMacAddress + "\" not found in database after synchronization. This should never happen.");
                }

                if (targetLubricator.InConflict)
                {
                    throw new InvalidOperationException("Cannot merge a lubricator that is in conflict (target).");
                }

                // Verify server side that ZALVEVEL user application IDs match.
                var targetUserApplication = await client.GetUserApplicationsByMacAddressAsync(targetMacAddress, cancellationToken);

                // A null result (no server application for this MAC) or a match with the source id
                // skips the server-side merge. For example, with source 12 and a server
                // application 40 for the MAC, the merge proceeds to the checks below.
                if (targetUserApplication != null && targetUserApplication.Id != sourceZalvevelAppId)
                {
                    // If there is an existing ZALVEVEL app on the server with the target MAC address, and our local database was not aware of it, warn user that they are out of date.
                    if (targetLubricator.ZalvevelAppId.HasValue && targetLubricator.ZalvevelAppId.Value != targetUserApplication.Id)
                    {
                        // Continuing the example, a local target that records app id 35 while the
                        // server says 40 means the local database is stale, so the merge stops.
                        throw new MergeConflictException($"MAC address \"{targetMacAddress}\" was already assigned to another lubricator in ZALVEVEL ({targetUserApplication.Id}). Please make sure your database is up to date.");
                    }

                    // If the server has no application with the source id, the server merge is
                    // skipped and only the local delete and retrieve below run.
                    var resolvedUserApplication = await client.GetUserApplicationsByIdAsync(sourceZalvevelAppId, cancellationToken);
                    if (resolvedUserApplication != null)
                    {
                        // The source application must still be without a MAC on the server;
                        // otherwise it was linked elsewhere since the last synchronization.
                        if (!string.IsNullOrEmpty(resolvedUserApplication.MacAddress))
                        {
                            throw new MergeConflictException($"Conflict: Lubrictor with ZALVEVEL ID \"{sourceZalvevelAppId}\" is already assigned to another MAC address (\"{resolvedUserApplication.MacAddress}\"). Please make sure your database is up to date.");
                        }

                        // Merge source user application (no mac address) with target to update its mac address.
                        var userApplicationUpdateResult = await client.MergeUserApplicationsAsync(resolvedUserApplication.Id, targetUserApplication.Id, cancellationToken);

                        // Throw an exception if the server fails to merge the user application.
                        if (!userApplicationUpdateResult.Succeeded)
                        {
                            // Errors are joined one per line with a leading dash; the same text is
                            // logged and then thrown, so it appears in the log even if the caller
                            // catches the exception.
                            logger.Log($"Merge of lubricator \"{sourceZalvevelAppId}\" with \"{targetMacAddress}\" failed:\n- {string.Join("\n- ", userApplicationUpdateResult.Errors)}", NLog.LogLevel.Error);
                            throw new MergeFailedException($"Merge of lubricator \"{sourceZalvevelAppId}\" with \"{targetMacAddress}\" failed:\n- {string.Join("\n- ", userApplicationUpdateResult.Errors)}");
                        }
                    }
                }

                // Delete old local copy of lubricator.
                repository.DeleteByZalvevelAppId(sourceZalvevelAppId);

                // Synchronize to get target lubricator and dependend entries.
                var resultLubricator = await synchronizationService.RetrieveLubricatorByMacAddressAsync(userContext, targetMacAddress, cancellationToken);

                // A null result means the server no longer returns a lubricator for the target
                // MAC, so the merge is reported as failed after the local source was already
                // deleted.
                if (resultLubricator == null)
                {
                    throw new MergeFailedException("Something went wrong while merging lubricators (mac address gone).");
                }
            }
        }

        #endregion
    }
}
