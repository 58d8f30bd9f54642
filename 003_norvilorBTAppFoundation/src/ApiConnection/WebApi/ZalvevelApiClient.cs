/*
 * Wraps a remote web API behind typed async calls. Each public method checks its arguments, builds
 * query parameters and calls the overridden SendAsync, which adds a culture parameter from the
 * current UI culture before passing the request to the base class. List responses go through
 * HandlePagedResult, which raises on an error or on missing data, looks for a "next" link and
 * returns the rows with a delegate that fetches the following page only when invoked. Update calls
 * serialize their bodies with the inherited Formatter and JsonMediaType, and ProcessUpdateResult
 * turns each server result into a success or failure record.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Headers;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi {
    public class ZalvevelApiClient : ZalvevelHttpClientBase, IZalvevelApiClient {
        private string culture;
        /// <summary>
        /// Source of the UI culture, read again by Culture on every request, so a culture change
        /// takes effect on the next call; the constructor rejects null.
        /// </summary>
        private readonly ICultureInfoProvider cultureInfoProvider;

        /// <summary>
        /// Uses ZalvevelApiDefaults.ApiBaseUri as the base URL and otherwise behaves like the
        /// three-argument constructor.
        /// </summary>
        public ZalvevelApiClient(
            ICultureInfoProvider cultureInfoProvider,
            IZalvevelApiKeyProvider apiKeyProvider) : this(
                cultureInfoProvider,
                ZalvevelApiDefaults.ApiBaseUri,
                apiKeyProvider) {
        }

        /// <summary>
        /// Only the culture provider is null-checked here; baseUrl and apiKeyProvider are passed
        /// unchanged to the base class.
        /// </summary>
        public ZalvevelApiClient(
            ICultureInfoProvider cultureInfoProvider,
            Uri baseUrl,
            IZalvevelApiKeyProvider apiKeyProvider) : base(baseUrl, apiKeyProvider) {
            this.cultureInfoProvider = cultureInfoProvider ?? throw new ArgumentNullException(nameof(cultureInfoProvider));
        }

        /// <summary>
        /// Walks up the parent chain of the current UI culture until it reaches a neutral culture
        /// or the invariant culture, so a specific culture such as "de-CH" becomes its neutral
        /// parent "de". If the walk ends at the invariant culture, its empty Name makes the
        /// property return "en".
        /// </summary>
        protected string Culture {
            get {
                CultureInfo retVal = cultureInfoProvider.GetCurrentUiCulture();
                while (!retVal.IsNeutralCulture && retVal != CultureInfo.InvariantCulture) {
                    retVal = retVal.Parent;
                }
                return !String.IsNullOrEmpty(retVal.Name) ? retVal.Name : "en";
            }
        }

        /// <summary>
        /// Lists user applications through the paged endpoint. Each optional filter becomes a query
        /// parameter only when it is set, and pageSize is validated before any request is sent. The
        /// result can fetch further pages through its delegate.
        /// </summary>
        public virtual async Task<PagedResult<ResolvedUserApplication>> GetUserApplicationsByAccountIdAsync(
            string accountId,
            bool includeImage,
            bool? bluetoothOnly = null,
            DateTime? modifiedSince = null,
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            // A null pageSize omits the parameter and leaves page length to the server; 0 or a
            // negative value throws here.
            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = new List<KeyValuePair<string, string>>();

            // A null or empty accountId adds no account_id parameter, so the request carries no
            // account filter.
            if (!String.IsNullOrEmpty(accountId)) {
                queryParameters.Add(new KeyValuePair<string, string>("account_id", accountId));
            }

            if (pageSize.HasValue) {
                // Invariant formatting keeps the number's digits and sign the same under any
                // current culture.
                queryParameters.Add(new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture)));
            }

            // The flag is sent only when true; when false the parameter is omitted rather than
            // sent as a false value.
            if (includeImage) {
                queryParameters.Add(new KeyValuePair<string, string>("img_data", "TRUE"));
            }

            if (modifiedSince.HasValue) {
                // The invariant culture keeps the Gregorian calendar and the quoted separators
                // under every culture. The DateTime is formatted as given, with no time-zone
                // conversion.
                queryParameters.Add(new KeyValuePair<string, string>("updated", modifiedSince.Value.ToString(ZalvevelApiDefaults.DateTimeFormat, CultureInfo.InvariantCulture)));
            }

            if (bluetoothOnly.HasValue) {
                // The literals "true" and "false" are written out explicitly because bool.ToString
                // would produce "True" and "False".
                queryParameters.Add(new KeyValuePair<string, string>("bluetooth", bluetoothOnly.Value ? "true" : "false"));
            }

            // No culture parameter is added here; the SendAsync override in this class appends it.
            ZalvevelResponse<ResolvedUserApplication[]> response = await SendAsync<ZalvevelResponse<ResolvedUserApplication[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.UserApplication,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);
            
            // Raises ZalvevelApiClientException if the response carries an error or no data;
            // otherwise wraps the page.
            return HandlePagedResult(response);
        }

        /// <summary>
        /// Uses the list endpoint filtered by app_id. Returns null when nothing matches and throws
        /// when the server returns more than one row.
        /// </summary>
        public virtual async Task<ResolvedUserApplication> GetUserApplicationsByIdAsync(
            int applicationId, CancellationToken cancellationToken = default(CancellationToken)) {

            ZalvevelResponse<ResolvedUserApplication[]> results = await SendAsync<ZalvevelResponse<ResolvedUserApplication[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.UserApplication,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: new[] {
                    new KeyValuePair<string, string>("app_id", applicationId.ToString(CultureInfo.InvariantCulture))
                },
                cancellationToken: cancellationToken);

            // After this call Data is known to be non-null, which the Length checks below depend
            // on.
            CheckResponse(results);

            if (results.Data.Length > 1) {
                // A lookup by id must resolve to at most one application; any larger count is
                // treated as a server-side inconsistency.
                throw new ZalvevelApiClientException($"Retrieved {results.Data.Length} results, but expected 1.");
            }

            return results.Data.Length == 0 ? null : results.Data[0];
        }

        /// <summary>
        /// Works like the lookup by id but filters on mac_addr; a null or empty address is rejected
        /// before any request.
        /// </summary>
        public virtual async Task<ResolvedUserApplication> GetUserApplicationsByMacAddressAsync(
            string macAddress, CancellationToken cancellationToken = default(CancellationToken)) {

            if (String.IsNullOrEmpty(macAddress)) {
                throw new ArgumentException("Value must not be null or empty.", nameof(macAddress));
            }

            ZalvevelResponse<ResolvedUserApplication[]> results = await SendAsync<ZalvevelResponse<ResolvedUserApplication[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.UserApplication,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: new[] {
                    new KeyValuePair<string, string>("mac_addr", macAddress)
                },
                cancellationToken: cancellationToken);

            CheckResponse(results);

            if (results.Data.Length > 1) {
                throw new ZalvevelApiClientException($"Retrieved {results.Data.Length} results, but expected 1.");
            }

            return results.Data.Length == 0 ? null : results.Data[0];
        }

        /// <summary>
        /// Sends every application in one PUT request and returns one result per input, in the same
        /// order. The checks run in order: null array, empty array, null items, then items without
        /// MacAddress, and each throws before the request is sent.
        /// </summary>
        public virtual async Task<UserApplicationUpdateResult[]> UpdateUserApplicationsByMacAddressAsync(
            UserApplication[] applications,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (applications == null) {
                throw new ArgumentNullException(nameof(applications));
            }

            if (applications.Length == 0) {
                throw new ArgumentException("Array must not be empty.", nameof(applications));
            }

            if (applications.Any(application => application == null)) {
                throw new ArgumentException("All array items must not be null.", nameof(applications));
            }

            if (applications.Any(application => String.IsNullOrEmpty(application.MacAddress))) {
                throw new ArgumentException("Property \"MacAddress\" of all array items must not be null or empty.", nameof(applications));
            }
            
            // The array is serialized as the request body with the formatter and media type
            // inherited from the base class.
            ObjectContent<UserApplication[]> content = new ObjectContent<UserApplication[]>(applications, Formatter, JsonMediaType);

            ZalvevelMultiUpdateResponse<ResolvedUserApplication> response =
                await SendAsync<ZalvevelMultiUpdateResponse<ResolvedUserApplication>>(
                    HttpMethod.Put,
                    ZalvevelApiLocation.UserApplication,
                    additionalHeaders: null,
                    routeValues: null,
                    content: content,
                    cancellationToken: cancellationToken);

            // The output has the same length as the input, so callers can pair results with inputs
            // by index.
            UserApplicationUpdateResult[] retVal = new UserApplicationUpdateResult[applications.Length];
            for (int i = 0; i < retVal.Length; ++i) {
                UserApplication item = applications[i];

                // Server results are keyed by 1-based position, so input index i maps to key i +
                // 1. For three inputs with keys 1 and 3 returned, retVal[1] becomes a Failed
                // entry.
                if (response.Data.TryGetValue(i + 1, out ZalvevelUpdateResult<ResolvedUserApplication> updateResult)) {
                    retVal[i] = ProcessUpdateResult(item, updateResult);
                }
                else {
                    // A missing key produces a failure with a fixed message and conflict value
                    // "NONE" instead of an exception, so the other items still report their
                    // outcome.
                    retVal[i] = UserApplicationUpdateResult.Failed(item, new[] { "Did not retrieve any result from ZALVEVEL." }, "NONE");
                }
            }

            return retVal;
        }

        /// <summary>
        /// Asks the server to merge one application into another with a single PUT request;
        /// identical ids are rejected before the request.
        /// </summary>
        public virtual async Task<UserApplicationUpdateResult> MergeUserApplicationsAsync(
            int sourceApplicationId,
            int targetApplicationId,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (sourceApplicationId == targetApplicationId) {
                // The exception names targetApplicationId as the invalid parameter.
                throw new ArgumentException("Cannot merge an application into itself.", nameof(targetApplicationId));
            }

            ObjectContent<MergeUserApplicationsRequest> content = new ObjectContent<MergeUserApplicationsRequest>(
                new MergeUserApplicationsRequest {
                    SourceApplicationId = sourceApplicationId,
                    TargetApplicationId = targetApplicationId
                },
                Formatter,
                JsonMediaType);

            ZalvevelUpdateResponse<ResolvedUserApplication> response =
                await SendAsync<ZalvevelUpdateResponse<ResolvedUserApplication>>(
                    HttpMethod.Put,
                    ZalvevelApiLocation.UserApplicationMerge,
                    additionalHeaders: null,
                    routeValues: null,
                    content: content,
                    cancellationToken: cancellationToken);

            // There is no caller-supplied application to echo back, so an empty UserApplication
            // stands as the request in the returned result.
            return ProcessUpdateResult(new UserApplication(), response.Data);
        }

        /// <summary>
        /// A null Saved value means the update failed. Error texts are collected in a fixed order:
        /// the database error, then one entry per invalid field, then one per ExtensionData entry.
        /// For example, DatabaseError "x" and InvalidInput {name: "too long"} give "Database Error:
        /// x" followed by the field message. If none of the three is present, the failure has an
        /// empty error list.
        /// </summary>
        protected static UserApplicationUpdateResult ProcessUpdateResult(
            UserApplication request,
            ZalvevelUpdateResult<ResolvedUserApplication> updateResult) {

            // The failure decision rests on Saved alone; error fields on a result with a non-null
            // Saved are ignored.
            if (updateResult.Saved == null) {
                List<string> errors = new List<string>();
                if (!String.IsNullOrEmpty(updateResult.DatabaseError)) {
                    errors.Add($"Database Error: {updateResult.DatabaseError}");
                }
                if (updateResult.InvalidInput != null) {
                    foreach (KeyValuePair<string, string> item in updateResult.InvalidInput) {
                        errors.Add($"Invalid data for field \"{item.Key}\": {item.Value}");
                    }
                }
                if (updateResult.ExtensionData != null) {
                    foreach (KeyValuePair<string, JToken> item in updateResult.ExtensionData) {
                        errors.Add($"Unexpected error result \"{item.Key}\": {item.Value}");
                    }
                }

                return UserApplicationUpdateResult.Failed(
                    request,
                    errors.ToArray(),
                    updateResult.Conflict ?? "NONE");
            }

            // A successful result still passes the conflict value on, with null replaced by "NONE"
            // just as on failure.
            return UserApplicationUpdateResult.Success(request, updateResult.Saved, updateResult.Conflict ?? "NONE");
        }

        /// <summary>
        /// The response is deserialized directly into UserServerTime without CheckResponse or
        /// paging; the culture parameter is still appended.
        /// </summary>
        public virtual async Task<UserServerTime> GetUserServerTimeAsync(CancellationToken cancellationToken = default(CancellationToken)) {
            return await SendAsync<UserServerTime>(HttpMethod.Get, ZalvevelApiLocation.UserServerTime, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Pages through product families; images are requested with the lowercase literal "true"
        /// only when includeImages is set.
        /// </summary>
        public virtual async Task<PagedResult<PmProductFamily>> GetPmProductFamiliesAsync(
            bool includeImages = false,
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = new List<KeyValuePair<string, string>>();

            if (pageSize.HasValue) {
                queryParameters.Add(new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture)));
            }

            if (includeImages) {
                queryParameters.Add(new KeyValuePair<string, string>("images", "true"));
            }

            ZalvevelResponse<PmProductFamily[]> response = await SendAsync<ZalvevelResponse<PmProductFamily[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmProductFamily,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Returns the first image for the given id, or null when the response, its Data or the
        /// array is empty. Unlike the user application lookups, extra rows are ignored and no error
        /// check runs.
        /// </summary>
        public virtual async Task<PmProductFamilyImage> GetPmProductFamilyImageAsync(
            int productFamilyId,
            CancellationToken cancellationToken = default(CancellationToken)) {

            ZalvevelResponse<PmProductFamilyImage[]> response = await SendAsync<ZalvevelResponse<PmProductFamilyImage[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmProductFamilyImage,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: new[] {
                    new KeyValuePair<string, string>("id", productFamilyId.ToString(CultureInfo.InvariantCulture))
                },
                cancellationToken: cancellationToken);

            return response?.Data?.FirstOrDefault();
        }

        /// <summary>
        /// Pages through periods. Without a page size the query list stays null, and SendAsync then
        /// builds one holding only the culture parameter.
        /// </summary>
        public virtual async Task<PagedResult<PmPeriod>> GetPmPeriodsAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmPeriod[]> response = await SendAsync<ZalvevelResponse<PmPeriod[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmPeriod,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Same pattern as GetPmPeriodsAsync for drive units: optional page length, culture added
        /// downstream, result paged.
        /// </summary>
        public virtual async Task<PagedResult<PmDriveUnit>> GetPmDriveUnitsAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmDriveUnit[]> response = await SendAsync<ZalvevelResponse<PmDriveUnit[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmDriveUnit,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Same pattern for volumes; a pageSize below 1 throws before any request.
        /// </summary>
        public virtual async Task<PagedResult<PmVolume>> GetPmVolumesAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmVolume[]> response = await SendAsync<ZalvevelResponse<PmVolume[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmVolume,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Pages through the product family to drive unit relations with the same optional page
        /// length.
        /// </summary>
        public virtual async Task<PagedResult<PmProductFamilyDriveUnitRelation>> GetPmProductFamilyDriveUnitRelationsAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmProductFamilyDriveUnitRelation[]> response = await SendAsync<ZalvevelResponse<PmProductFamilyDriveUnitRelation[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmProductFamily_DriveUnit_Relation,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Pages through the product family to volume relations with the same optional page length.
        /// </summary>
        public virtual async Task<PagedResult<PmProductFamilyVolumeRelation>> GetPmProductFamilyVolumeRelationsAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmProductFamilyVolumeRelation[]> response = await SendAsync<ZalvevelResponse<PmProductFamilyVolumeRelation[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmProductFamily_Volume_Relation,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Pages through the product family to period relations with the same optional page length.
        /// </summary>
        public virtual async Task<PagedResult<PmProductFamilyPeriodRelation>> GetPmProductFamilyPeriodRelationsAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmProductFamilyPeriodRelation[]> response = await SendAsync<ZalvevelResponse<PmProductFamilyPeriodRelation[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmProductFamily_Period_Relation,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Pages through lubricants with the same optional page length; HandlePagedResult raises on
        /// an error payload.
        /// </summary>
        public virtual async Task<PagedResult<PmLubricant>> GetPmLubricantsAsync(
            int? pageSize = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            if (pageSize.HasValue && pageSize.Value < 1) {
                throw new ArgumentOutOfRangeException(nameof(pageSize), "Value must be a positive value.");
            }

            List<KeyValuePair<string, string>> queryParameters = pageSize == null
                ? null
                : new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("page_length", pageSize.Value.ToString(CultureInfo.InvariantCulture))
                };

            ZalvevelResponse<PmLubricant[]> response = await SendAsync<ZalvevelResponse<PmLubricant[]>>(
                HttpMethod.Get,
                ZalvevelApiLocation.PmLubricant,
                additionalHeaders: null,
                routeValues: null,
                content: null,
                queryParameters: queryParameters,
                cancellationToken: cancellationToken);

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Adds the culture query parameter to every request built from a location, unless the
        /// caller already passed a parameter with that key, compared case-insensitively; in that
        /// case the caller's value is kept. The culture is read once per call.
        /// </summary>
        protected override Task<T> SendAsync<T>(
            HttpMethod method,
            ZalvevelApiLocation location,
            IEnumerable<KeyValuePair<string, string>> additionalHeaders = null,
            object routeValues = null,
            HttpContent content = null,
            IEnumerable<KeyValuePair<string, string>> queryParameters = null,
            CancellationToken cancellationToken = default(CancellationToken)) {

            string culture = Culture;
            if (queryParameters == null || !queryParameters.Any(param => string.Equals(param.Key, ZalvevelApiDefaults.CultureQueryParameter, StringComparison.OrdinalIgnoreCase))) {
                // With no caller parameters a one-element array is used; otherwise the culture
                // pair is appended after the caller's parameters.
                queryParameters = (queryParameters == null)
                    ? new[] { new KeyValuePair<string, string>(ZalvevelApiDefaults.CultureQueryParameter, culture) }
                    : queryParameters.Concat(new[] { new KeyValuePair<string, string>(ZalvevelApiDefaults.CultureQueryParameter, culture) });
            }
            return base.SendAsync<T>(
                method,
                location,
                additionalHeaders,
                routeValues,
                content,
                queryParameters,
                cancellationToken);
        }

        /// <summary>
        /// Returns an already completed task holding null; a paged result gets this delegate when
        /// the response had no next link, so null signals that no further page exists.
        /// </summary>
        protected virtual Task<PagedResult<T>> GetNoNextPageAsync<T>(
            CancellationToken cancellationToken) where T : class {

            return Task.FromResult<PagedResult<T>>(null);
        }

        /// <summary>
        /// Requests the absolute URL taken from a next link. It uses the base overload that takes a
        /// prepared request, which this class does not override, so no culture parameter is added
        /// here.
        /// </summary>
        protected virtual async Task<PagedResult<T>> GetNextPageAsync<T>(Uri pageUrl, CancellationToken cancellationToken) where T : class {
            ZalvevelResponse<T[]> response;

            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, pageUrl)) {
                // The request message is disposed only after the awaited send completes.
                response = await SendAsync<ZalvevelResponse<T[]>>(request, cancellationToken);
            }

            return HandlePagedResult(response);
        }

        /// <summary>
        /// Validates the response, then picks the first link value that has a rel parameter equal
        /// to next, with or without surrounding quotes, ignoring case. The page count falls back to
        /// Data.Length and the total falls back to -1, meaning unknown. The next-page delegate
        /// captures nextUrl, and each invocation sends a new request.
        /// </summary>
        protected virtual PagedResult<T> HandlePagedResult<T>(ZalvevelResponse<T[]> response) where T : class {
            CheckResponse(response);

            // Null LinkHeaderValues, no matching value, or no rel parameter all leave nextUrl
            // null.
            Uri nextUrl = response.LinkHeaderValues?
                .FirstOrDefault(value => value.Parameters.Any(parameter => 
                    "rel".Equals(parameter.Name, StringComparison.OrdinalIgnoreCase) && 
                    ("next".Equals(parameter.Value, StringComparison.OrdinalIgnoreCase) || "\"next\"".Equals(parameter.Value, StringComparison.OrdinalIgnoreCase))))
                ?.Url;

            return new PagedResult<T>(
                response.ResultsInPage ?? response.Data.Length,
                response.ResultsTotal ?? -1,
                response.Data,
                nextUrl == null ? GetNoNextPageAsync<T> : new NextPageOrDefaultDelegate<T>(ct => GetNextPageAsync<T>(nextUrl, ct)));
        }

        /// <summary>
        /// Raises ZalvevelApiClientException when the payload reports an error, with the error text
        /// appended to the message, or when Data is null. Callers rely on a non-null Data after
        /// this returns.
        /// </summary>
        protected virtual void CheckResponse<T>(ZalvevelResponse<T> response) where T : class {
            if (response.Error != null) {
                throw new ZalvevelApiClientException($"Something went wrong. This should never happen.{Environment.NewLine}{Environment.NewLine}{response.Error}");
            }

            if (response.Data == null) {
                throw new ZalvevelApiClientException($"Something went wrong. No data received. This should never happen.");
            }
        }
    }
}
