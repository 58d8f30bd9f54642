/*
 * Synchronizes local lubricator records with the ZALVEVEL web API for one user's area. A full run
 * creates one client and loads master data: product families, drives, periods, volumes and their
 * relations. It then sends locally changed lubricators in chunks and afterwards pulls server
 * changes page by page, reporting progress for each stage. Per-area timestamps from the settings
 * provider bound what each stage sends or retrieves, and each timestamp is saved only after its
 * stage finishes. Sending one lubricator and looking one up by MAC address reuse the same
 * master-data load and per-item handling, each with a fresh client.
 */
using NLog;
using norvilor.BTApp.Foundation.ApiConnection.WebApi;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection
{
	public class SynchronizationService : ISynchronizationService
	{
		#region Constructors

		/// <summary>
		/// All five dependencies are required; a null one throws ArgumentNullException at
		/// construction rather than on first use.
		/// </summary>
		public SynchronizationService(
			Func<IZalvevelApiClient> apiClientFactory,
			ILubricatorRepository repository,
			ISynchronizationSettingsProvider settingsProvider,
			ISynchronizationHandler synchronizationHandler,
			ILogger logger)
		{
			this.apiClientFactory = apiClientFactory ?? throw new ArgumentNullException(nameof(apiClientFactory));
			this.repository = repository ?? throw new ArgumentNullException(nameof(repository));
			this.settingsProvider = settingsProvider ?? throw new ArgumentNullException(nameof(settingsProvider));
			this.synchronizationHandler = synchronizationHandler ?? throw new ArgumentNullException(nameof(synchronizationHandler));
			this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		#endregion
		#region Methods

		/// <summary>
		/// Runs the three stages in a fixed order on one client: master data, then send, then
		/// retrieve, all sharing one Context. An exception from any stage ends the run, but a send
		/// stage that already finished keeps its saved timestamp.
		/// </summary>
		public async Task<SynchronizationProcessSummary> PerformSynchronizationAsync(
			IUserContext userContext,
			bool includePictures,
			IProgress<SynchronizationProgressReport> progress,
			CancellationToken cancellationToken)
		{
			if (userContext == null)
			{
				throw new ArgumentNullException(nameof(userContext));
			}

			var now = DateTime.UtcNow;

			progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.Preparing, 0));

			// The client is disposed when this using block ends, so the Context built on it must
			// not be used afterwards.
			using (var client = apiClientFactory())
			{
				var masterData = await RetrieveZalvevelMasterDataAsync(client, includePictures, progress, cancellationToken);

				var context = new Context(client, userContext, includePictures, masterData, progress);

				var sentCount = await SendLubricatorsAsync(context, cancellationToken);

				var retrievedCount = await RetrieveLubricatorsAsync(context, cancellationToken);

				return new SynchronizationProcessSummary(sentCount, retrievedCount, now);
			}
		}

		/// <summary>
		/// Loads the seven master-data lists, each fully paged, and reports progress as step n of
		/// 7. With includePictures, each product family's image is fetched between steps 1 and 2
		/// and mirrored into the repository. Non-critical failures surface as
		/// RetrievingMasterDataFailedException, while critical exceptions pass through unwrapped.
		/// </summary>
		protected virtual async Task<ZalvevelMasterData> RetrieveZalvevelMasterDataAsync(
			IZalvevelApiClient client,
			bool includePictures,
			IProgress<SynchronizationProgressReport> progress,
			CancellationToken cancellationToken)
		{
			try
			{
				var productFamilies = await LoadAllAsync(() => client.GetPmProductFamiliesAsync(false, cancellationToken: cancellationToken), "product-families", 1);

				if (includePictures)
				{
					foreach (var productFamily in productFamilies)
					{
						var productFamilyImage = await client.GetPmProductFamilyImageAsync(productFamily.Id, cancellationToken);
						// A missing or zero-length image removes the local picture, so a picture
						// deleted on the server also disappears locally.
						if (productFamilyImage?.Image == null || productFamilyImage.Image.Length == 0)
						{
							repository.DeleteProductFamilyPicture(productFamily.AbasNum);
						}
						else
						{
							using (var stream = new MemoryStream(productFamilyImage.Image))
							{
								repository.UpdateProductFamilyPicture(productFamily.AbasNum, stream);
							}
						}
					}
				}

				var driveUnits = await LoadAllAsync(() => client.GetPmDriveUnitsAsync(cancellationToken: cancellationToken), "drives", 2);

				var periods = await LoadAllAsync(() => client.GetPmPeriodsAsync(cancellationToken: cancellationToken), "periods", 3);

				var volumes = await LoadAllAsync(() => client.GetPmVolumesAsync(cancellationToken: cancellationToken), "volumes", 4);

				var productFamilyPeriodRelations = await LoadAllAsync(() => client.GetPmProductFamilyPeriodRelationsAsync(cancellationToken: cancellationToken), "\"product-family to periods\" relations", 5);

				var productFamilyVolumeRelations = await LoadAllAsync(() => client.GetPmProductFamilyVolumeRelationsAsync(cancellationToken: cancellationToken), "\"product-family to volumes\" relations", 6);

				var productFamilyDriveUnitRelations = await LoadAllAsync(() => client.GetPmProductFamilyDriveUnitRelationsAsync(cancellationToken: cancellationToken), "\"product-family to drives\" relations", 7);

				return new ZalvevelMasterData(productFamilies, driveUnits, periods, volumes, productFamilyDriveUnitRelations, productFamilyPeriodRelations, productFamilyVolumeRelations);

				// Fetches the first page through action, then LoadAllToArrayAsync follows it to an
				// array of every item. The step number only feeds progress: step 3 reports 3 of 7.
				async Task<T[]> LoadAllAsync<T>(Func<Task<PagedResult<T>>> action, string name, int step) where T : class
				{
					T[] items;

					try
					{
						var firstPage = await action();

						items = await firstPage.LoadAllToArrayAsync(cancellationToken);
					}
					catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex))
					{
						throw new RetrievingMasterDataFailedException("Retrieving master-data for " + name + " from ZALVEVEL failed. See inner exception for details.", ex);
					}

					// Cancellation is also checked here, between lists, after a list has fully
					// loaded.
					cancellationToken.ThrowIfCancellationRequested();

					progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.Preparing, step, 7));

					return items;
				}
			}
			catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex))
			{
				throw new RetrievingMasterDataFailedException("Failed to build ZALVEVEL master-data. See inner exception for details.", ex);
			}
		}

		/// <summary>
		/// Sends every lubricator the repository returns for the area since LastSendTimestamp and
		/// returns how many were passed to the server. Records are filtered and converted lazily
		/// while chunking, so the final count can fall below the reported total: with 60 records of
		/// which 5 fail ShouldSendLubricator, total is 60 and the result is 55.
		/// </summary>
		protected virtual async Task<int> SendLubricatorsAsync(Context context, CancellationToken cancellationToken)
		{
			// Null until the record count is known, so the first report carries an unknown total.
			int? total = null;
			var done = 0;

			void ReportProgress() => context.ReportProgress(new SynchronizationProgressReport(SynchronizationProcessStage.SendingData, done, total));

			// Skips lubricators that fail ShouldSendLubricator and deletes locally any whose
			// user-application cannot be built; neither kind is counted in done.
			IEnumerable<(UserApplication userApplication, Lubricator lubricator)> EnumerateUserApplications(IEnumerable<Lubricator> source)
			{
				foreach (var lubricator in source)
				{
					if (!ShouldSendLubricator(lubricator))
					{
						continue; // DO NOT SEND
					}

					UserApplication userApplication;
					try
					{
						userApplication = synchronizationHandler.BuildUserApplication(lubricator, context.MasterData);
					}
					catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex))
					{
						logger.Log($"Failed to build ZALVEVEL user-application for lubricator \"{lubricator.Id}\". Lubricator will be deleted locally. See inner exception for details.", LogLevel.Error);
						repository.DeleteByMacAddress(lubricator.Id);
						continue;
					}

					yield return (userApplication, lubricator);
				}
			}

			try
			{
				ReportProgress();

				cancellationToken.ThrowIfCancellationRequested();

				// load settings

				var settings = settingsProvider.LoadSettings(context.AreaId);

				var lastSendTimestamp = settings.LastSendTimestamp;

				// send changes

				var lubricatorsToSend = repository.GetAll(context, lastSendTimestamp);

				total = lubricatorsToSend.Length;

				ReportProgress();

				cancellationToken.ThrowIfCancellationRequested();

				// Chunk(25) splits the sendable records into requests of at most 25: 55 records go
				// out as 25, 25 and 5.
				foreach (var chunk in EnumerateUserApplications(lubricatorsToSend).Chunk(25))
				{
					// doneInit fixes the count at chunk start so the per-item callback can add its
					// in-chunk position p. After the chunk, done is set to the full chunk length,
					// whatever the callback reached.
					var doneInit = done;

					await SendLubricatorsInternalAsync(context.Client, chunk, new NonSynchronizedProgress<int>(p => done = doneInit + p), cancellationToken);

					done = doneInit + chunk.Length;

					ReportProgress();

					cancellationToken.ThrowIfCancellationRequested();
				}

				// save settings

				settings.LastSendTimestamp = context.Now;

				// The timestamp is stored only after every chunk has succeeded. If any step
				// throws, the old timestamp stays and the next run queries from it again.
				settingsProvider.SaveSettings(context.AreaId, settings);

				return done;
			}
			catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex) && !(ex is SendingLubricatorFailedException))
			{
				// A SendingLubricatorFailedException from a chunk is let through as is, so its
				// list of affected MAC addresses is not hidden under a second wrapper.
				throw new SendingLubricatorFailedException("Failed to send lubricators to ZALVEVEL. See inner exception for details.", ex);
			}
		}

		/// <summary>
		/// Sends one lubricator outside a full run, loading master data without pictures and
		/// reporting no progress. Unlike the bulk path, a lubricator that fails
		/// ShouldSendLubricator is rejected with ArgumentException instead of skipped, and
		/// LastSendTimestamp is left unchanged.
		/// </summary>
		public virtual async Task SendLubricatorAsync(
			IUserContext userContext,
			Lubricator lubricator,
			CancellationToken cancellationToken = default)
		{
			if (userContext == null)
			{
				throw new ArgumentNullException(nameof(userContext));
			}

			if (lubricator == null)
			{
				throw new ArgumentNullException(nameof(lubricator));
			}

			if (!ShouldSendLubricator(lubricator))
			{
				throw new ArgumentException("Lubricator does not meet the conditions to be send.", nameof(lubricator));
			}

			using (var client = apiClientFactory())
			{
				var masterData = await RetrieveZalvevelMasterDataAsync(client, false, null, cancellationToken);

				try
				{
					var userApplication = synchronizationHandler.BuildUserApplication(lubricator, masterData);

					await SendLubricatorsInternalAsync(
						client,
						new[] { (userApplication, lubricator) },
						null,
						cancellationToken);
				}
				catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex) && !(ex is SendingLubricatorFailedException))
				{
					throw new SendingLubricatorFailedException($"Failed to send lubricator \"{lubricator.Id}\" to ZALVEVEL. See inner exception for details.", ex);
				}
			}
		}

		/// <summary>
		/// Sends one batch in a single API call and applies the per-item results locally. A
		/// successful item whose Conflict is not "NONE" is saved again as a clone marked
		/// InConflict, which ShouldSendLubricator then excludes from later sends. A failed item is
		/// logged with its errors and deleted locally. progress receives 1, 2, 3 and so on, once
		/// per result item.
		/// </summary>
		private async Task SendLubricatorsInternalAsync(
			IZalvevelApiClient client,
			(UserApplication userApplication, Lubricator lubricator)[] data,
			IProgress<int> progress,
			CancellationToken cancellationToken)
		{
			var userApplications = data.Select(item => item.userApplication).ToArray();

			// Keyed by Id case-insensitively so the MAC address echoed in each result finds its
			// lubricator; two items with the same Id make ToDictionary throw ArgumentException.
			var lubricators = data.ToDictionary(item => item.lubricator.Id, item => item.lubricator, StringComparer.OrdinalIgnoreCase);

			UserApplicationUpdateResult[] result;

			try
			{
				result = await client.UpdateUserApplicationsByMacAddressAsync(userApplications, cancellationToken);
			}
			catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex))
			{
				throw new SendingLubricatorFailedException($"Sending at least one of the following lubricators to ZALVEVEL failed. See inner exception for details.{Environment.NewLine}- {string.Join(Environment.NewLine + "- ", lubricators.Keys)}", ex);
			}

			var done = 0;

			foreach (var item in result)
			{
				progress?.Report(++done);

				if (item.Succeeded)
				{
					if (item.Conflict != "NONE")
					{
						logger.Log($"Lubricator \"{item.Request.MacAddress}\" is in conflict.", LogLevel.Warn);
						// A result whose MacAddress matches no Id in the batch makes this indexer
						// throw KeyNotFoundException.
						var lubricator = Lubricator.Clone(lubricators[item.Request.MacAddress]);
						lubricator.InConflict = true;
						repository.CreateOrUpdate(lubricator);
					}
				}
				else
				{
					logger.Log($"Synchronization of lubricator \"{item.Request.MacAddress}\" failed and will be deleted locally:\n- " +
						string.Join("\n- ", item.Errors ?? Array.Empty<string>()), LogLevel.Error);

					repository.DeleteByMacAddress(item.Request.MacAddress);
				}
			}
		}

		/// <summary>
		/// Rules a lubricator out of sending when it lacks an Id, customer area or connection
		/// point, has a period that LubricatorDataPlausibilityCheck rejects, is already in
		/// conflict, or has an unconfigured drive type.
		/// </summary>
		protected virtual bool ShouldSendLubricator(Lubricator lubricator)
		{
			if (string.IsNullOrEmpty(lubricator.Id))
			{
				return false; // BS002 - Application not sent (DB-ID = null || DB-ID = "")
			}

			if (!LubricatorDataPlausibilityCheck.IsPeriodValid(lubricator))
			{
				return false;
			}

			if (lubricator.InConflict)
			{
				return false; // BS002 - Application not sent (Konflikt vorhanden)
			}

			if (string.IsNullOrEmpty(lubricator.CustomerAreaId))
			{
				return false;
			}

			if (string.IsNullOrEmpty(lubricator.ConnectionData?.Point))
			{
				return false; // BS002 - Application not sent (PointFK fehlt) 
			}

			if (lubricator.BroadcastData.Drive == LubricatorType.UNCONF)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Pulls every user-application changed since the chosen timestamp, page by page, and
		/// stores each one through ProcessRetrievedUserApplicationInternal. Returns the number of
		/// items seen, including those skipped by ShouldReceiveUserApplication.
		/// </summary>
		protected virtual async Task<int> RetrieveLubricatorsAsync(
			Context context,
			CancellationToken cancellationToken)
		{
			int? total = null;
			var done = 0;

			void ReportProgress() => context.ReportProgress(new SynchronizationProgressReport(SynchronizationProcessStage.RetrievingData, done, total));

			try
			{
				ReportProgress();

				// load settings

				var settings = settingsProvider.LoadSettings(context.AreaId);

				// Picture runs use their own timestamp. After a run with pictures at T1 and one
				// without at T2, the plain stamp is T2 but the picture stamp stays T1, so the next
				// picture run fetches everything changed since T1, with images.
				var modifiedSince = context.IncludePictures ? settings.LastRetrieveIncludingPicturesTimestamp : settings.LastRetrieveTimestamp;

				cancellationToken.ThrowIfCancellationRequested();

				// retrieve updates

				var serverTime = (await context.Client.GetUserServerTimeAsync(cancellationToken)).ServerTime;

				// serverTime is read from the server before this query, so records changed while
				// paging fall after the saved stamp and are fetched again next time, independent
				// of the local clock.
				var pagedResult = await context.Client.GetUserApplicationsByAccountIdAsync(
					accountId: context.AreaId,
					includeImage: context.IncludePictures,
					modifiedSince: modifiedSince,
					cancellationToken: cancellationToken);

				// ResultsTotal only feeds progress; the loop stops when NextPageOrDefaultAsync
				// returns null, not when done reaches this number.
				total = pagedResult.ResultsTotal;

				do
				{
					foreach (var userApplication in pagedResult.Content)
					{
						done++;

						ProcessRetrievedUserApplicationInternal(userApplication, context.MasterData, context.IncludePictures);

						cancellationToken.ThrowIfCancellationRequested();

						ReportProgress();
					}

					pagedResult = await pagedResult.NextPageOrDefaultAsync(cancellationToken);
				}
				while (pagedResult != null);

				// save settings

				settings.LastRetrieveTimestamp = serverTime;

				// A run without pictures leaves the picture stamp alone, so image changes since
				// that stamp are still fetched by the next picture run.
				if (context.IncludePictures)
				{
					settings.LastRetrieveIncludingPicturesTimestamp = serverTime;
				}

				// Saved only after every page has been processed; a failure leaves both stamps as
				// they were.
				settingsProvider.SaveSettings(context.AreaId, settings);

				return done;
			}
			catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex) && !(ex is RetrievingLubricatorFailedException))
			{
				throw new RetrievingLubricatorFailedException("Failed to retrieve lubricators from ZALVEVEL. See inner exception for details.", ex);
			}
		}

		/// <summary>
		/// Looks up one lubricator on the server by MAC address, stores it locally without touching
		/// pictures and returns it. Returns null both when the server does not know the address and
		/// when the record has a CustomType.
		/// </summary>
		public virtual async Task<Lubricator> RetrieveLubricatorByMacAddressAsync(
			IUserContext userContext,
			string macAddress,
			CancellationToken cancellationToken = default)
		{
			if (userContext == null)
			{
				throw new ArgumentNullException(nameof(userContext));
			}

			if (macAddress == null)
			{
				throw new ArgumentNullException(nameof(macAddress));
			}

			if (macAddress.Length == 0)
			{
				throw new ArgumentException("Value must not be empty.", nameof(macAddress));
			}

			using (var client = apiClientFactory())
			{
				var masterData = await RetrieveZalvevelMasterDataAsync(client, false, null, cancellationToken);

				try
				{
					var userApplication = await client.GetUserApplicationsByMacAddressAsync(macAddress, cancellationToken);

					if (userApplication == null)
					{
						return null; // lubricator not known to ZALVEVEL
					}

					return ProcessRetrievedUserApplicationInternal(userApplication, masterData, false);
				}
				catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex) && !(ex is RetrievingLubricatorFailedException))
				{
					throw new RetrievingLubricatorFailedException($"Failed to retrieve lubricator \"{macAddress}\" from ZALVEVEL. See inner exception for details.", ex);
				}
			}
		}

		/// <summary>
		/// Merges one server record into the repository. The local match found below and the master
		/// data go to BuildLubricator, and the result is saved. Only when includePictures is set is
		/// the stored picture replaced or deleted to match ImageData. Returns null for records that
		/// ShouldReceiveUserApplication rejects.
		/// </summary>
		private Lubricator ProcessRetrievedUserApplicationInternal(
			ResolvedUserApplication userApplication,
			ZalvevelMasterData masterData,
			bool includePictures)
		{
			try
			{
				if (!ShouldReceiveUserApplication(userApplication))
				{
					return null;
				}

				Lubricator lubricator = null;

				// The local record is looked up by MAC address first, then by ZALVEVEL id, so a record
				// whose MAC address is missing locally can still be matched. BuildLubricator
				// receives null if neither matches.
				if (!string.IsNullOrEmpty(userApplication.MacAddress))
				{
					lubricator = repository.FindByMacAddress(userApplication.MacAddress);
				}

				if (lubricator == null)
				{
					lubricator = repository.FindByZalvevelAppId(userApplication.Id);
				}

				var newLubricator = synchronizationHandler.BuildLubricator(userApplication, lubricator, masterData);

				repository.CreateOrUpdate(newLubricator);

				if (includePictures)
				{
					if (userApplication.ImageData != null && userApplication.ImageData.Length != 0)
					{
						using (var stream = new MemoryStream(userApplication.ImageData))
						{
							repository.UpdatePicture(newLubricator, stream);
						}
					}
					else
					{
						repository.DeletePicture(newLubricator);
					}
				}

				return newLubricator;
			}
			catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex))
			{
				throw new RetrievingLubricatorFailedException($"Failed to process retrieved lubricator (MAC address = \"{userApplication.MacAddress}\"; ZALVEVEL ID = \"{userApplication.Id}\"). See inner exception for details.", ex);
			}
		}

		/// <summary>
		/// Only records whose CustomType is null or empty are taken in.
		/// </summary>
		private bool ShouldReceiveUserApplication(ResolvedUserApplication userApplication)
		{
			if (!string.IsNullOrEmpty(userApplication.CustomType))
			{
				return false; // type should not be set
			}

			return true;
		}

		#endregion
		#region Fields

		/// <summary>
		/// Called once per public operation; each client lives only for that operation's using
		/// block.
		/// </summary>
		private readonly Func<IZalvevelApiClient> apiClientFactory;

		private readonly ILubricatorRepository repository;

		private readonly ISynchronizationSettingsProvider settingsProvider;

		private readonly ISynchronizationHandler synchronizationHandler;

		private readonly ILogger logger;

		#endregion
		#region Nested types

		/// <summary>
		/// Per-run state handed to the send and retrieve stages: the open client, the loaded master
		/// data, the picture flag and copies of the user's CustomerId and AreaId. Because it
		/// implements IUserContext, it is also passed to repository.GetAll.
		/// </summary>
		protected class Context : IUserContext
		{
			#region Constructors

			public Context(IZalvevelApiClient client, IUserContext userContext, bool includePictures, ZalvevelMasterData masterData, IProgress<SynchronizationProgressReport> progress)
			{
				if (userContext == null)
				{
					throw new ArgumentNullException(nameof(userContext));
				}

				Client = client ?? throw new ArgumentNullException(nameof(client));
				// This is captured after master data has loaded, so it is later than the summary
				// time taken in PerformSynchronizationAsync.
				Now = DateTime.UtcNow;
				CustomerId = userContext.CustomerId;
				AreaId = userContext.AreaId;
				IncludePictures = includePictures;
				MasterData = masterData;
				this.progress = progress;
			}

			#endregion
			#region Properties

			public IZalvevelApiClient Client { get; }

			public DateTime Now { get; }

			public bool IncludePictures { get; }

			public ZalvevelMasterData MasterData { get; }

			public string CustomerId { get; } // pre-loaded for performance

			public string AreaId { get; } // pre-loaded for performance

			#endregion
			#region Methods

			/// <summary>
			/// Does nothing when the run was started without a progress sink.
			/// </summary>
			public void ReportProgress(SynchronizationProgressReport report)
			{
				progress?.Report(report);
			}

			#endregion
			#region Fields

			private readonly IProgress<SynchronizationProgressReport> progress;

			#endregion
		}

		#endregion
	}
}
