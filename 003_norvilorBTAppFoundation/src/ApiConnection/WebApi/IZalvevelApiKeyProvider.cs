/*
 * Holds the current API key and can obtain a new one asynchronously through AuthenticateAsync,
 * which returns a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public interface IZalvevelApiKeyProvider
    {
        string CurrentApiKey { get; }

        Task<string> AuthenticateAsync(CancellationToken cancellationToken);
    }
}
