using System;
using System.Runtime.ExceptionServices;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Outcome of one sync run. A failure carries the captured exception; Summary is never null
    /// and holds zero counts when the run did not complete.
    /// </summary>
    public class SynchronizationResult
    {
        public SynchronizationResult(SynchronizationResultType resultType, SynchronizationProcessSummary summary, ExceptionDispatchInfo exception = null)
        {
            ResultType = resultType;
            Summary = summary ?? throw new ArgumentNullException(nameof(summary));
            Exception = exception;
        }

        public SynchronizationResultType ResultType { get; }

        public SynchronizationProcessSummary Summary { get; }

        public ExceptionDispatchInfo Exception { get; }
    }

    public class SynchronizationProcessCompletedEventArgs : EventArgs
    {
        public SynchronizationProcessCompletedEventArgs(SynchronizationResult result)
        {
            Result = result;
        }

        public SynchronizationResult Result { get; }
    }

    public class SynchronizationProgressReportedEventArgs : EventArgs
    {
        public SynchronizationProgressReportedEventArgs(SynchronizationProgressReport report)
        {
            Report = report;
        }

        public SynchronizationProgressReport Report { get; }
    }
}
