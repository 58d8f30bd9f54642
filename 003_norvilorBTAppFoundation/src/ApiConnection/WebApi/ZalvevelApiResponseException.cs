/*
 * Carries an HTTP status code together with an API error message, and keeps the code across binary
 * serialization.
 */
using System;
using System.Net;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    [Serializable]
    public class ZalvevelApiResponseException : Exception
    {
        /// <summary>
        /// Delegates to the full constructor with no inner exception.
        /// </summary>
        public ZalvevelApiResponseException(HttpStatusCode statusCode, string message) : this(statusCode, message, null)
        {
        }

        public ZalvevelApiResponseException(HttpStatusCode statusCode, string message, Exception innerException)
            : base(message, innerException)
        {
            HttpStatusCode = statusCode;
        }

        public HttpStatusCode HttpStatusCode { get; }

        #region Serializable implementation

        /// <summary>
        /// Reads back the code that GetObjectData stored as an int under the key HttpStatusCode, so
        /// both methods must use the same key name.
        /// </summary>
        protected ZalvevelApiResponseException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            HttpStatusCode = (HttpStatusCode)info.GetInt32("HttpStatusCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("HttpStatusCode", (int)HttpStatusCode);
        }

        #endregion
    }
}
