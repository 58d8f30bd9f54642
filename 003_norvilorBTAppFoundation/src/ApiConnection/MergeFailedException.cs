using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Thrown when the server rejects a merge or the merged lubricator cannot be retrieved afterwards.
    /// </summary>
    [Serializable]
    public class MergeFailedException : SynchronizationException
    {
        public MergeFailedException(string message) : base(message)
        {
        }
        protected MergeFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
