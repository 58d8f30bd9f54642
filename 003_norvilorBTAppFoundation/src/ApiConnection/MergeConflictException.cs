using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    /// <summary>
    /// Thrown when a merge is refused because the server already links the MAC address or the source
    /// to another lubricator.
    /// </summary>
    [Serializable]
    public class MergeConflictException : SynchronizationException
    {
        public MergeConflictException(string message) : base(message)
        {
        }
        protected MergeConflictException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
