using System;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Counts of one completed sync run; Timestamp is the UTC time the run started.
    /// </summary>
    public class SynchronizationProcessSummary
    {
        public SynchronizationProcessSummary(int sentCount, int retrievedCount, DateTime timestamp)
        {
            SentCount = sentCount;
            RetrievedCount = retrievedCount;
            Timestamp = timestamp;
        }

        public int SentCount { get; }

        public int RetrievedCount { get; }

        public DateTime Timestamp { get; }

        public override string ToString()
        {
            return $"Sent: {SentCount}, retrieved: {RetrievedCount}, started: {Timestamp:u}";
        }
    }

    /// <summary>
    /// Overall outcome of a sync run.
    /// </summary>
    public enum SynchronizationResultType
    {
        Completed,
        Cancelled,
        Failed
    }

    /// <summary>
    /// Why a lubricator could not be converted for the web service. Unknown is 0, the default, so
    /// an unset reason reads as Unknown and the log file holds the details.
    /// </summary>
    public enum IncompatibliltyReason
    {
        /// <summary>
        /// Other reason - see log file for details
        /// </summary>
        Unknown,

        /// <summary>
        /// No (valid) discharge period was selected (0, OFF, or Unconfigured)
        /// </summary>
        NoMatchingPeriod,

        /// <summary>
        /// The discharge period's value is invalid
        /// </summary>
        InvalidPeriod,

        /// <summary>
        /// Only relevant for Star and StarC: the selected canister size could not be mapped to a PM volume
        /// </summary>
        NoMatchingVolume,

        /// <summary>
        /// Either the references to the PM drive unit or lubricant could not be resolved
        /// </summary>
        NoMatchingProductFamily,

        /// <summary>
        /// Only relevant for Star and StarC: the lubricator's type is set to unconfigured
        /// </summary>
        LubricatorTypeUnconfigured
    }
}
