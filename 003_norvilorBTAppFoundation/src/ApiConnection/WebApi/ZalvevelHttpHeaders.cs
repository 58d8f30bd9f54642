/*
 * Names of custom HTTP headers: the requested-with header and the API key header.
 */
namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public static class ZalvevelHttpHeaders
    {
        public const string RequestedWith = "x-requested-with";
        public const string ApiKey = "zalvevel-apikey";
    }
}
