/*
 * Simulates a synchronization run without any server or database work, producing timed progress
 * reports so callers can exercise progress display, cancellation and suspend handling.
 * PerformSynchronizationAsync walks through a preparing stage, 79 sending steps and 100 retrieving
 * steps, each about 10 ms apart. After every step it checks the token and then waits in
 * FreezeIfSuspendedAsync until the application lifetime is no longer suspended. The single
 * lubricator send and retrieve methods do nothing; retrieval always yields null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using norvilor.BTApp.Foundation.Models;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class FakeSynchronizationService : ISynchronizationService
    {
        #region private fields

        /// <summary>
        /// Read both for the start-of-run check and by the suspend wait, which subscribes to its
        /// IsSuspendedChanged event.
        /// </summary>
        private readonly IApplicationLifetime applicationLifetime;

        #endregion

        #region constructor

        public FakeSynchronizationService(IApplicationLifetime applicationLifetime)
        {
            this.applicationLifetime = applicationLifetime ?? throw new ArgumentNullException(nameof(applicationLifetime));
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns a task that completes once the application is resumed, or is cancelled with the
        /// token. It returns an already completed task when not suspended.
        /// </summary>
        private Task FreezeIfSuspendedAsync(CancellationToken cancellationToken)
        {
            // Nothing to wait for unless the application is suspended.
            if (!applicationLifetime.IsSuspended)
            {
                return Task.CompletedTask;
            }

            // Create a TCS that will complete when the operation is no longer suspended.
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Set up a callback so that when cancellation is requested we cancel this TCS and stop
            // watching for the resume.
            var dispose = cancellationToken.Register(() =>
            {
                // TrySet is used because the resume handler may already have completed the task.
                // Unsubscribing here releases the handler when the wait is abandoned.
                tcs.TrySetCanceled();
                applicationLifetime.IsSuspendedChanged -= IsSuspendedChanged;
            });

            // Also need a handler that watches for the application lifetime to become unsuspended.
            void IsSuspendedChanged(object sender, EventArgs e)
            {
                // The event can fire while still suspended, so only a transition to not suspended
                // completes the wait.
                if (applicationLifetime.IsSuspended)
                {
                    return;
                }

                tcs.TrySetResult(null);
                // Disposing the registration stops a later cancellation from trying to cancel an
                // already finished wait.
                dispose.Dispose();
                applicationLifetime.IsSuspendedChanged -= IsSuspendedChanged;
            }
            // Subscribing before the manual check below means a resume after the early return
            // check is not missed: either the event or the check sees it.
            applicationLifetime.IsSuspendedChanged += IsSuspendedChanged;

            // Check now (in case we are still suspended, but callback is on some other thread).
            IsSuspendedChanged(null, EventArgs.Empty);

            // Awaiting a cancelled task throws, so a cancelled wait ends the synchronization loop
            // with OperationCanceledException.
            return tcs.Task;
        }
        #endregion

        public async Task<SynchronizationProcessSummary> PerformSynchronizationAsync(IUserContext userContext, bool includePictures, IProgress<SynchronizationProgressReport> progress = null, CancellationToken cancellationToken = default)
        {
            // Unlike the step loops, which wait for a resume, a run may not begin while suspended.
            if (applicationLifetime.IsSuspended)
            {
                throw new InvalidOperationException("Cannot synchronize while application is suspended. This should not happen.");
            }

            // Captured before any delay, so the summary timestamp marks the start of the run, not
            // its end.
            var timeStamp = DateTime.UtcNow;

            await Task.Delay(10).ConfigureAwait(false);
            progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.Preparing, 0, null));

            progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.SendingData, 0, null));
            // Reports count from 1 to 79 with total 79, so the final report reads 79 of 79.
            for (var i = 0; i < 79; i++)
            {
                await Task.Delay(10).ConfigureAwait(false);
                progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.SendingData, i + 1, 79));
                // Checked after reporting, so a cancelled run still reports the step it just
                // finished.
                cancellationToken.ThrowIfCancellationRequested();
                await FreezeIfSuspendedAsync(cancellationToken);
            }

            await Task.Delay(100).ConfigureAwait(false);
            progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.RetrievingData, 0, null));
            for (var i = 0; i < 100; i++)
            {
                // This delay takes the token, so cancellation during retrieval can also surface as
                // a TaskCanceledException from the delay itself.
                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
                progress?.Report(new SynchronizationProgressReport(SynchronizationProcessStage.RetrievingData, i + 1, 100));
                cancellationToken.ThrowIfCancellationRequested();
                await FreezeIfSuspendedAsync(cancellationToken);
            }

            await Task.Delay(100).ConfigureAwait(false);
            // The sent and retrieved counts match the two loop totals, 79 and 100.
            return new SynchronizationProcessSummary(79, 100, timeStamp);
        }

        public Task SendLubricatorAsync(IUserContext userContext, Lubricator lubricator, CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public Task<Lubricator> RetrieveLubricatorByMacAddressAsync(IUserContext userContext, string macAddress, CancellationToken cancellationToken = default)
        {
            return Task.FromResult<Lubricator>(null);
        }
    }
}
