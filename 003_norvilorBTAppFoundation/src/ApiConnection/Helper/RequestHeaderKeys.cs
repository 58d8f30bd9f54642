/*
 * Holds the names of two HTTP request headers as static read-only properties.
 */
namespace norvilor.BTApp.Foundation.ApiConnection.Helper
{
	public static class RequestHeaderKeys
	{
		public static string XRequestedWith => "X-Requested-With";

		public static string ZalvevelApiKey => "zalvevel-apikey";
	}
}
