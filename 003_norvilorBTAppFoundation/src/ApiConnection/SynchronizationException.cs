/*
 * Provides the abstract common base for the lubricator and master data synchronization exceptions,
 * so callers can catch all of them through one type.
 */
using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    [Serializable]
    public abstract class SynchronizationException : Exception
    {
        public SynchronizationException()
        {
        }
        public SynchronizationException(string message) : base(message)
        {
        }
        public SynchronizationException(string message, Exception innerException) : base(message, innerException)
        {
        }
        protected SynchronizationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
