/*
 * Defines an exception for a failed master data retrieval. It adds no members and passes every
 * constructor argument unchanged to the abstract SynchronizationException base.
 */
using System;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    [Serializable]
    public class RetrievingMasterDataFailedException : SynchronizationException
    {
        public RetrievingMasterDataFailedException()
        {
        }
        public RetrievingMasterDataFailedException(string message) : base(message)
        {
        }
        public RetrievingMasterDataFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
        /// <summary>
        /// Needed alongside [Serializable] so serialized instances can be reconstructed.
        /// </summary>
        protected RetrievingMasterDataFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
