/*
 * Holds the handler's rules for which failures count as transient, its own HttpMessageInvoker over
 * a new HttpClientHandler, and the steps that put an API key on a request. The key comes either
 * from the provider's current key or from a fresh authentication. ApplyApiKey sets it only when it
 * is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    public partial class ZalvevelHttpMessageHandler : HttpMessageHandler
    {
        /// <summary>
        /// Bad Gateway, Gateway Timeout, Request Timeout and Service Unavailable, checked by
        /// IsTransientError for a response.
        /// </summary>
        private static readonly HttpStatusCode[] TransientHttpStatusCodes = new[]
        {
            HttpStatusCode.BadGateway,
            HttpStatusCode.GatewayTimeout,
            HttpStatusCode.RequestTimeout,
            HttpStatusCode.ServiceUnavailable
        };

        private static readonly WebExceptionStatus[] TransientWebExceptionStatuses = new[]
        {
            WebExceptionStatus.Timeout,
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.ConnectionClosed,
            WebExceptionStatus.KeepAliveFailure,
            WebExceptionStatus.NameResolutionFailure,
            WebExceptionStatus.PipelineFailure,
            WebExceptionStatus.SecureChannelFailure
        };

        /// <summary>
        /// Each handler builds its own invoker over a new HttpClientHandler, so no two handlers
        /// share one.
        /// </summary>
        private readonly HttpMessageInvoker _messageInvoker;
        private readonly IZalvevelApiKeyProvider _apiKeyProvider;

        public ZalvevelHttpMessageHandler(IZalvevelApiKeyProvider apiKeyProvider)
        {
            _messageInvoker = new HttpMessageInvoker(new HttpClientHandler());
            _apiKeyProvider = apiKeyProvider ?? throw new ArgumentNullException(nameof(apiKeyProvider));
        }

        protected virtual bool IsTransientError(HttpResponseMessage response) => TransientHttpStatusCodes.Contains(response.StatusCode);

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, this is true for a TimeoutException, a
        /// WebException with a listed status, an AggregateException with any transient inner
        /// exception, or any exception whose inner chain holds one. Example: an
        /// HttpRequestException wrapping a WebException with ConnectFailure is transient through
        /// the last clause.
        /// </summary>
        protected virtual bool IsTransientError(Exception exception)
            => exception is TimeoutException
               || (exception is WebException webException)
               && TransientWebExceptionStatuses.Contains(webException.Status)
               || (exception is AggregateException aggregateException)
               && aggregateException.InnerExceptions.Any(innerException => IsTransientError(innerException))
               || exception.InnerException != null && IsTransientError(exception.InnerException);

        protected virtual bool ApplyCurrentApiKey(HttpRequestMessage request) => ApplyApiKey(request, _apiKeyProvider.CurrentApiKey);

        /// <summary>
        /// Checks for cancellation before the network call. It returns false, leaving the request
        /// unchanged, when authentication yields no key.
        /// </summary>
        protected virtual async Task<bool> AuthenticateAndApplyApiKeyAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string apiKey = await _apiKeyProvider.AuthenticateAsync(cancellationToken);

            return ApplyApiKey(request, apiKey);
        }

        /// <summary>
        /// Removing the header first leaves exactly one key header. A null or empty key returns
        /// false without touching the request.
        /// </summary>
        protected virtual bool ApplyApiKey(HttpRequestMessage request, string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey))
            {
                return false;
            }
            request.Headers.Remove(ZalvevelHttpHeaders.ApiKey);
            request.Headers.Add(ZalvevelHttpHeaders.ApiKey, apiKey);

            return true;
        }
    }
}
