namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Progress of a sync run within one stage. TotalItems is null while the total is not known.
    /// </summary>
    public class SynchronizationProgressReport
    {
        public SynchronizationProgressReport(SynchronizationProcessStage stage, int processed, int? total = null)
        {
            Stage = stage;
            ProcessedItems = processed;
            TotalItems = total;
        }

        public SynchronizationProcessStage Stage { get; }

        public int ProcessedItems { get; }

        public int? TotalItems { get; }
    }
}
