using System.Collections.Generic;
using System.Net.Http.Headers;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    /// <summary>
    /// The user-agent entries sent with every web service call: this library's name and version.
    /// </summary>
    public static class UserAgentProvider
    {
        public static IEnumerable<ProductInfoHeaderValue> GetDefaultRestUserAgent()
        {
            var assemblyName = typeof(UserAgentProvider).Assembly.GetName();
            yield return new ProductInfoHeaderValue(assemblyName.Name, assemblyName.Version.ToString());
        }
    }
}
