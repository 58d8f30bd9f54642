/*
 * Asynchronous client for the Zalvevel web API. It fetches master data as PagedResult pages: drive
 * units, periods, product families, volumes, lubricants and the relations between families and the
 * rest. It also queries user applications by account, id or MAC address, merges and batch-updates
 * them, and reads the user's server time. Every call accepts an optional CancellationToken, and
 * list calls accept an optional page size. It is IDisposable, so whoever holds an instance must
 * dispose it.
 */
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public interface IZalvevelApiClient : IDisposable
    {
        Task<PagedResult<PmDriveUnit>> GetPmDriveUnitsAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        Task<PagedResult<PmPeriod>> GetPmPeriodsAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// includeImages asks for family images together with the list, while
        /// GetPmProductFamilyImageAsync fetches a single family's image by id.
        /// </summary>
        Task<PagedResult<PmProductFamily>> GetPmProductFamiliesAsync(bool includeImages = false, int? pageSize = null, CancellationToken cancellationToken = default);
        Task<PmProductFamilyImage> GetPmProductFamilyImageAsync(int productFamilyId, CancellationToken cancellationToken = default);
        Task<PagedResult<PmProductFamilyDriveUnitRelation>> GetPmProductFamilyDriveUnitRelationsAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        Task<PagedResult<PmProductFamilyPeriodRelation>> GetPmProductFamilyPeriodRelationsAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        Task<PagedResult<PmProductFamilyVolumeRelation>> GetPmProductFamilyVolumeRelationsAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        Task<PagedResult<PmVolume>> GetPmVolumesAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        Task<PagedResult<PmLubricant>> GetPmLubricantsAsync(int? pageSize = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// The only paged call with required arguments: the account id and includeImage must be
        /// given, while bluetoothOnly, modifiedSince and pageSize are optional and nullable.
        /// </summary>
        Task<PagedResult<ResolvedUserApplication>> GetUserApplicationsByAccountIdAsync(string accountId, bool includeImage, bool? bluetoothOnly = null, DateTime? modifiedSince = null, int? pageSize = null, CancellationToken cancellationToken = default);
        Task<ResolvedUserApplication> GetUserApplicationsByIdAsync(int applicationId, CancellationToken cancellationToken = default);
        Task<ResolvedUserApplication> GetUserApplicationsByMacAddressAsync(string macAddress, CancellationToken cancellationToken = default);
        /// <summary>
        /// A merge names its source and target by application id, whereas updates are sent as a
        /// batch keyed by MAC address and return an array of results.
        /// </summary>
        Task<UserApplicationUpdateResult> MergeUserApplicationsAsync(int sourceApplicationId, int targetApplicationId, CancellationToken cancellationToken = default);
        Task<UserApplicationUpdateResult[]> UpdateUserApplicationsByMacAddressAsync(UserApplication[] applications, CancellationToken cancellationToken = default);
        Task<UserServerTime> GetUserServerTimeAsync(CancellationToken cancellationToken = default);
    }
}
