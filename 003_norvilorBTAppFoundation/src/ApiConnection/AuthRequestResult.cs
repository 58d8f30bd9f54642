/*
 * Immutable outcome of a login or logout call: a success flag plus the API key, a status text or
 * an error message.
 */
namespace norvilor.BTApp.Foundation.ApiConnection
{
    public class AuthRequestResult
    {
        public bool IsSuccess { get;  }
        public string Response { get;  }

        public AuthRequestResult(bool isSuccess, string response)
        {
            IsSuccess = isSuccess;
            Response = response;
        }
    }
}
