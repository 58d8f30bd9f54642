/*
 * Defines an exception for a failed lubricator retrieval. It derives from the abstract
 * SynchronizationException, so handlers that catch the base type also catch this one.
 */
using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    [Serializable]
    public class RetrievingLubricatorFailedException : SynchronizationException
    {
        public RetrievingLubricatorFailedException()
        {
        }
        public RetrievingLubricatorFailedException(string message) : base(message)
        {
        }
        public RetrievingLubricatorFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
        /// <summary>
        /// Lets runtime serialization rebuild the exception from stored data.
        /// </summary>
        protected RetrievingLubricatorFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
