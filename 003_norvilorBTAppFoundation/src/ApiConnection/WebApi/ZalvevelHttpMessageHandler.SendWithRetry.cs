using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public partial class ZalvevelHttpMessageHandler
    {
        /// <summary>
        /// A transient failure is tried up to this many times in all.
        /// </summary>
        private const int MaxAttempts = 3;

        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Sends with the current API key. A 401 signs in again once and resends with the new
        /// key; when no key comes back, the 401 is returned as it is.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            ApplyCurrentApiKey(request);

            var response = await SendWithRetryAsync(request, cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized
                && await AuthenticateAndApplyApiKeyAsync(request, cancellationToken).ConfigureAwait(false))
            {
                response.Dispose();
                response = await SendWithRetryAsync(request, cancellationToken).ConfigureAwait(false);
            }

            return response;
        }

        private async Task<HttpResponseMessage> SendWithRetryAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            for (int attempt = 1; ; attempt++)
            {
                HttpResponseMessage response;
                try
                {
                    response = await _messageInvoker.SendAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (attempt < MaxAttempts && !cancellationToken.IsCancellationRequested && IsTransientError(ex))
                {
                    await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (attempt < MaxAttempts && IsTransientError(response))
                {
                    response.Dispose();
                    await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                return response;
            }
        }
    }
}
