/*
 * HTTP status codes kept as strings: 408 marks connection errors and 401 marks authentication
 * errors.
 */
namespace norvilor.BTApp.Foundation.ApiConnection.Helper
{
    public static class ConnectionErrorCode
    {
        public const string ConnectionError = "408";
        public const string AuthenticationError = "401";
    }
}
