using System;
using System.Linq;
using System.Runtime.Serialization;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    /// <summary>
    /// The attribute is not inherited from Exception, so it must be repeated here for this type to
    /// serialize.
    /// </summary>
    [Serializable()]
    public class ZalvevelApiClientException : System.Exception
    {
        public ZalvevelApiClientException() : base() { }
        public ZalvevelApiClientException(string message) : base(message) { }
        public ZalvevelApiClientException(string message, System.Exception innerException) : base(message, innerException) { }

        // A constructor is needed for serialization when an  
        // exception is propagated from a remoting server to the client.  
        protected ZalvevelApiClientException(SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
