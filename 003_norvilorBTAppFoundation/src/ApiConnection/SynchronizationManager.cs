/*
 * Static entry point that builds the synchronization and merge services once in Initialize and
 * then runs synchronizations in the background, at most one at a time. syncRoot guards IsRunning,
 * the cancellation source and the running task. StartSynchronization sets them, RunAsync clears
 * them when the run ends, and CancelSynchronization reads them to cancel. Progress reports and the
 * final result are posted to the main thread; the result is posted only after the running state is
 * cleared. Initialize must be called before starting a synchronization or a merge.
 */
using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation.ApiConnection.WebApi;
using norvilor.BTApp.Foundation.Models;
using Xamarin.Forms;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Joins the web client, the repository, the settings provider, the synchronization and the
    /// merge service, and runs one synchronization at a time in the background. Progress and the
    /// result are raised on the main thread.
    /// </summary>
    public static class SynchronizationManager
    {
        /// <summary>
        /// Guards the initialization check and service creation, IsRunning, cancellationTokenSource
        /// and runningTask.
        /// </summary>
        private static readonly object syncRoot = new object();
        private static readonly UiCultureProvider cultureInfoProvider = new UiCultureProvider();
        private static readonly ApplicationLifetimeSource applicationLifetime = new ApplicationLifetimeSource();
        private static ISynchronizationService synchronizationService;
        private static IMergeService mergeService;
        private static CancellationTokenSource cancellationTokenSource;
        private static Task runningTask;

        public static event EventHandler<SynchronizationProgressReportedEventArgs> ProgressReported;

        public static event EventHandler<SynchronizationProcessCompletedEventArgs> ProcessCompleted;

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// True from the start of a run until just before its result is reported.
        /// </summary>
        public static bool IsRunning { get; private set; }

        public static UserSynchronizationSettingsProvider SettingsProvider { get; } = new UserSynchronizationSettingsProvider();

        /// <summary>
        /// Suspended between OnSuspendApp and OnResumeApp.
        /// </summary>
        public static IApplicationLifetime ApplicationLifetime => applicationLifetime;

        /// <summary>
        /// The culture set by SetCurrentUiCulture; the web client sends its neutral form.
        /// </summary>
        public static ICultureInfoProvider CultureInfoProvider => cultureInfoProvider;

        public static void Initialize()
        {
            lock (syncRoot)
            {
                if (IsInitialized)
                {
                    throw new InvalidOperationException($"{nameof(SynchronizationManager)} is already initialized.");
                }

                var logger = new Logger();
                var apiKeyProvider = new ZalvevelApiKeyProvider();
                // Each call creates a new client. Every client gets the same culture provider,
                // whose Culture can still change after Initialize.
                Func<IZalvevelApiClient> apiClientFactory = () => new ZalvevelApiClient(cultureInfoProvider, apiKeyProvider);
                var repository = new LubricatorRepository();

                synchronizationService = new SynchronizationService(apiClientFactory, repository, SettingsProvider, new SynchronizationHandler(), logger);
                // The merge service shares the repository and client factory, and it also uses the
                // synchronization service built just above.
                mergeService = new MergeService(apiClientFactory, repository, synchronizationService, logger);
                IsInitialized = true;
            }
        }

        public static void SetCurrentUiCulture(CultureInfo culture)
        {
            cultureInfoProvider.Culture = culture ?? throw new ArgumentNullException(nameof(culture));
        }

        public static void OnSuspendApp()
        {
            applicationLifetime.SetSuspended(true);
        }

        public static void OnResumeApp()
        {
            applicationLifetime.SetSuspended(false);
        }

        /// <summary>
        /// Starts a run in the background and returns at once. The callback gets the result before
        /// ProcessCompleted is raised.
        /// </summary>
        /// <exception cref="InvalidOperationException">not initialized, or a run is already going</exception>
        public static void StartSynchronization(IUserContext user, bool includePictures = false, Action<SynchronizationResult> callback = null)
        {
            // Checked before taking the lock, so a null user throws without touching any state.
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            lock (syncRoot)
            {
                CheckInitialized();
                if (IsRunning)
                {
                    throw new InvalidOperationException("A synchronization is already running.");
                }

                // IsRunning is set inside the lock before the task starts, so a concurrent second
                // call sees it and throws. The token is taken before leaving the lock because
                // RunAsync later disposes the source.
                IsRunning = true;
                cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;
                runningTask = Task.Run(() => RunAsync(user, includePictures, callback, cancellationToken));
            }
        }

        /// <summary>
        /// Requests cancellation of the running synchronization, if any; with wait set, it returns
        /// only after the run has ended.
        /// </summary>
        public static void CancelSynchronization(bool wait)
        {
            Task task;
            lock (syncRoot)
            {
                if (!IsRunning)
                {
                    return;
                }

                // Cancel runs under the lock because RunAsync disposes and clears the source under
                // the same lock. While IsRunning is true here, the source is still live.
                cancellationTokenSource.Cancel();
                task = runningTask;
            }

            if (wait)
            {
                // Waiting happens outside the lock; RunAsync needs syncRoot to finish, so waiting
                // inside it would deadlock. The wait ends once the state is cleared and the result
                // is posted, but the callback and ProcessCompleted may still be queued on the main
                // thread.
                task.Wait();
            }
        }

        /// <summary>
        /// Merges the unlinked lubricator with the given web service app id into the lubricator with
        /// the target MAC address (see MergeService). Failures come back in the result.
        /// </summary>
        public static async Task<MergeLubricatorResult> PerformMergeAsync(IUserContext user, int sourceZalvevelAppId, string targetMacAddress, CancellationToken cancellationToken = default)
        {
            // This sits outside the try, so a missing Initialize faults the returned task instead
            // of producing a failed result.
            CheckInitialized();

            try
            {
                await mergeService.PerformMergeAsync(user, sourceZalvevelAppId, targetMacAddress, cancellationToken).ConfigureAwait(false);
                return MergeLubricatorResult.Completed();
            }
            catch (Exception ex) when (!CriticalExceptions.IsCriticalApplicationException(ex))
            {
                // Any non-critical failure of the merge, including the conflict and failure
                // exceptions, is handed back in the result with its stack trace preserved.
                return MergeLubricatorResult.Failed(ExceptionDispatchInfo.Capture(ex));
            }
        }

        private static async Task RunAsync(IUserContext user, bool includePictures, Action<SynchronizationResult> callback, CancellationToken cancellationToken)
        {
            var startedAt = DateTime.UtcNow;
            // Each report is posted to the main thread as soon as the service reports it; nothing
            // waits for the handlers.
            var progress = new NonSynchronizedProgress<SynchronizationProgressReport>(
                report => Device.BeginInvokeOnMainThread(() => ProgressReported?.Invoke(null, new SynchronizationProgressReportedEventArgs(report))));

            SynchronizationResult result;
            try
            {
                var summary = await synchronizationService.PerformSynchronizationAsync(user, includePictures, progress, cancellationToken).ConfigureAwait(false);
                result = new SynchronizationResult(SynchronizationResultType.Completed, summary);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                result = new SynchronizationResult(SynchronizationResultType.Cancelled, new SynchronizationProcessSummary(0, 0, startedAt));
            }
            catch (Exception ex)
            {
                result = new SynchronizationResult(SynchronizationResultType.Failed, new SynchronizationProcessSummary(0, 0, startedAt), ExceptionDispatchInfo.Capture(ex));
            }

            // The running state is cleared before the result is posted, so a callback or
            // ProcessCompleted handler may start a new synchronization without getting "already
            // running".
            lock (syncRoot)
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = null;
                IsRunning = false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                callback?.Invoke(result);
                ProcessCompleted?.Invoke(null, new SynchronizationProcessCompletedEventArgs(result));
            });
        }

        private static void CheckInitialized()
        {
            if (!IsInitialized)
            {
                throw new InvalidOperationException($"You must call {nameof(Initialize)} first.");
            }
        }

        private class UiCultureProvider : ICultureInfoProvider
        {
            /// <summary>
            /// Starts with the current UI culture at the time this class is first used.
            /// </summary>
            public CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

            public CultureInfo GetCurrentUiCulture() => Culture;
        }

        private class ApplicationLifetimeSource : IApplicationLifetime
        {
            public bool IsSuspended { get; private set; }

            public event EventHandler IsSuspendedChanged;

            /// <summary>
            /// This token never cancels, so only the suspended state changes here.
            /// </summary>
            public CancellationToken Stopping => CancellationToken.None;

            public void SetSuspended(bool isSuspended)
            {
                // The event is raised only on a real change, so repeated suspend or resume calls
                // raise nothing.
                if (IsSuspended != isSuspended)
                {
                    IsSuspended = isSuspended;
                    IsSuspendedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
