/*
 * Defines an exception for a failed lubricator send. As a SynchronizationException subtype, it
 * carries only the message and optional inner exception that the base Exception stores.
 */
using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    [Serializable]
    public class SendingLubricatorFailedException : SynchronizationException
    {
        public SendingLubricatorFailedException()
        {
        }
        public SendingLubricatorFailedException(string message) : base(message)
        {
        }
        /// <summary>
        /// Keeping the inner exception leaves the underlying cause visible to handlers.
        /// </summary>
        public SendingLubricatorFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
        protected SendingLubricatorFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
