/*
 * Sends requests to the web API and turns replies into typed results or exceptions.
 * CreateRequestMessage builds an absolute URI from the base URL, a route template with substituted
 * values and optional query parameters. SendAsync adds default user agents, sends through the
 * owned HttpClient and passes the reply to HandleResponseAsync, which throws on failure.
 * ReadContentAsAsync then deserializes JSON bodies with the custom formatter, or throws with part
 * of the body when the content is not usable JSON. The generic SendAsync overloads dispose the
 * request they build and the response they read.
 */
using Newtonsoft.Json;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Headers;
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi
{
    /// <summary>
    /// This is the base for typed API clients. It owns one HttpClient over ZalvevelHttpMessageHandler,
    /// and disposing the client also disposes that handler.
    /// </summary>
    public class ZalvevelHttpClientBase : IDisposable
    {
        /// <summary>
        /// Sent as the Accept type, and compared without regard to case with a reply's media type
        /// in IsJsonResponse.
        /// </summary>
        protected const string JsonMediaType = "application/json";
        private readonly HttpClient _client;
        private readonly Uri _baseUrl;
        /// <summary>
        /// Set once under _disposeLock. CheckForDisposed reads it before building, sending or
        /// reading.
        /// </summary>
        private bool _isDisposed;
        private readonly object _disposeLock = new object();

        /// <summary>
        /// A null baseUrl throws ArgumentNullException, and a null key provider is rejected by the
        /// handler's constructor. The default headers set here go on every request this client
        /// sends.
        /// </summary>
        protected ZalvevelHttpClientBase(Uri baseUrl, IZalvevelApiKeyProvider apiKeyProvider)
        {
            _baseUrl = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));

            // Used for every JSON read in ReadJsonContentAsync, so all replies are parsed with the
            // invariant-culture UTC date settings.
            Formatter = new ZalvevelJsonMediaTypeFormatter();

            HttpMessageHandler handler = new ZalvevelHttpMessageHandler(apiKeyProvider);
            _client = new HttpClient(handler, true);
            _client.DefaultRequestHeaders.Add(ZalvevelHttpHeaders.RequestedWith, "XMLHttpRequest");
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
            _client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        }

        protected MediaTypeFormatter Formatter { get; }

        /// <summary>
        /// Builds the request, sends it and reads a T from the reply. The using block disposes the
        /// request, and with it any content passed in, only after the reply has been read.
        /// </summary>
        protected virtual async Task<T> SendAsync<T>(HttpMethod method, ZalvevelApiLocation location,
            IEnumerable<KeyValuePair<string, string>> additionalHeaders = null, object routeValues = null,
            HttpContent content = null, IEnumerable<KeyValuePair<string, string>> queryParameters = null, CancellationToken cancellationToken = default)
        {
            using (HttpRequestMessage requestMessage = CreateRequestMessage(method, location, additionalHeaders, routeValues, content, queryParameters))
            {
                return await this.SendAsync<T>(requestMessage, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The response is disposed once it is read. An empty reply gives default(T), as
        /// ReadContentAsAsync shows.
        /// </summary>
        protected async Task<T> SendAsync<T>(HttpRequestMessage message, CancellationToken cancellationToken = default)
        {
            using (HttpResponseMessage response = await SendAsync(message, cancellationToken).ConfigureAwait(false))
            {
                return await this.ReadContentAsAsync<T>(response, cancellationToken).ConfigureAwait(false);
            }
        }

        protected async Task<HttpResponseMessage> SendAsync(HttpRequestMessage message, CancellationToken cancellationToken = default)
        {
            CheckForDisposed();

            // Adds each default REST user agent that the message lacks, so agents set by a caller
            // stay and none is added twice.
            if (message.Headers.UserAgent != null)
            {
                foreach (ProductInfoHeaderValue userAgent in UserAgentProvider.GetDefaultRestUserAgent())
                {
                    if (!message.Headers.UserAgent.Contains(userAgent))
                    {
                        message.Headers.UserAgent.Add(userAgent);
                    }
                }
            }

            var response = await _client.SendAsync(message, cancellationToken).ConfigureAwait(false);

            // Failed replies throw here, before the caller sees them, so a response returned from
            // this method always passed ShouldThrowError. A failed reply is disposed here, as no
            // caller gets it.
            try
            {
                await HandleResponseAsync(response, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                response.Dispose();
                throw;
            }

            return response;
        }

        /// <summary>
        /// Example: for a base whose path is /api/ and the template user/app, ReplaceRouteValues
        /// returns /user/app and ConcatUri joins them to /api/user/app, keeping the base URI's
        /// query. Template parameters that have no value are dropped from the path.
        /// </summary>
        protected HttpRequestMessage CreateRequestMessage(HttpMethod method, ZalvevelApiLocation location,
            IEnumerable<KeyValuePair<string, string>> additionalHeaders = null, object routeValues = null,
            HttpContent content = null, IEnumerable<KeyValuePair<string, string>> queryParameters = null)
        {
            CheckForDisposed();

            var routeDictionary = ZalvevelHttpUriUtility.ToRouteDictionary(routeValues);
            var relativeUrl = ZalvevelHttpUriUtility.ReplaceRouteValues(location.RouteTemplate, routeDictionary);
            Uri requestUri = ZalvevelHttpUriUtility.ConcatUri(_baseUrl, relativeUrl);

            // Appends only when at least one pair is given, so an empty sequence leaves the URI
            // unchanged.
            if (queryParameters != null && queryParameters.Any())
            {
                requestUri = requestUri.AppendQuery(queryParameters);
            }

            HttpRequestMessage request = new HttpRequestMessage(method, requestUri.AbsoluteUri);

            if (additionalHeaders != null)
            {
                foreach (KeyValuePair<string, string> header in additionalHeaders)
                {
                    // Headers.Add validates each name and value, and it throws for a content
                    // header name, because those belong on the content.
                    request.Headers.Add(header.Key, header.Value);
                }
            }

            if (content != null)
            {
                request.Content = content;
            }

            return request;
        }

        protected virtual async Task HandleResponseAsync(HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            // A 401 becomes UnauthorizedAccessException without reading the body. Other failures
            // with a JSON body use the server's error message. Everything else becomes
            // ZalvevelApiResponseException with the reason phrase.
            if (ShouldThrowError(response))
            {
                Exception exception = null;
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    exception = new UnauthorizedAccessException();
                }
                else
                {
                    if (IsJsonResponse(response))
                    {
                        exception = await BuildZalvevelExceptionAsync(response.Content, cancellationToken)
                            .ConfigureAwait(false);
                    }
                }

                // Reached when no exception was built: a non-401 failure without a JSON body, or
                // one whose error body gave no message. The reason phrase, if there is one,
                // becomes the message. An exception built from a JSON body is thrown as it is,
                // without the status code.
                if (exception == null)
                {
                    string message = null;
                    if (exception != null)
                    {
                        message = exception.Message;
                    }
                    if (string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(response.ReasonPhrase))
                    {
                        message = response.ReasonPhrase;
                    }

                    exception = new ZalvevelApiResponseException(response.StatusCode,
                        message, exception);
                }

                throw exception;
            }
        }

        /// <summary>
        /// Reads the whole body as a string and maps it to an exception, or to null when the caller
        /// should fall back to the status and reason phrase. A message comes out only if the body
        /// deserializes to DefaultET with both message lists present.
        /// </summary>
        protected async Task<Exception> BuildZalvevelExceptionAsync(HttpContent content, CancellationToken cancellationToken)
        {
            string body = await content.ReadAsStringAsync();

            DefaultET errorResult;
            try
            {
                errorResult = JsonConvert.DeserializeObject<DefaultET>(body);
            }
            catch (JsonException)
            {
                // Without an error body that parses, the status and reason phrase tell the error.
                return null;
            }

            if(errorResult != null)
            {
                // So they do for a body of another shape, without the lists of messages.
                if (errorResult.Response?.GeneralMessages == null || errorResult.Response.FieldMessages == null)
                {
                    return null;
                }

                // These loops change the messages in place, appending ids to each general
                // message's Text and to the MsgId of the first entry of every model-state field.
                foreach (var generalMessage in errorResult.Response.GeneralMessages)
                {
                    generalMessage.Text += "generalMessage:MsgId: " + generalMessage.MsgId + " ;";
                }
                foreach (var fieldMessage in errorResult.Response.FieldMessages)
                {
                    foreach (var field in fieldMessage.ModelState)
                    {
                        field.Value[0].MsgId += "Fieldmessage:MsgId: " + field.Value[0].MsgId + " ;";
                    }
                }
                // The first general message becomes the exception text; without one, the first
                // field message does.
                var message = errorResult.Response.GeneralMessages.FirstOrDefault()
                    ?? errorResult.Response.FieldMessages.SelectMany(t => t.ModelState.Values).Select(y => y[0]).FirstOrDefault();
                if (message == null)
                {
                    return null;
                }
                // Joins the text and the id with a dash. The result is a plain Exception, so the
                // caller gets no status code from it.
                return new Exception(message.Text+"-"+ message.MsgId);
            }
            else
            {
                // Reached when the body deserializes to null rather than an object. The
                // NotAcceptable exception is logged and returned, and because its message is null
                // it carries the base class's default message.
                Eventlog.Log(new ZalvevelApiResponseException(HttpStatusCode.NotAcceptable, null).Message, 1);
                return new ZalvevelApiResponseException(HttpStatusCode.NotAcceptable, null);
            }
        }

        /// <summary>
        /// Has three outcomes: parsed JSON returns T; a JSON reply that fails to parse, or a
        /// non-JSON reply with a body, throws through HandleInvalidContentType; a reply without
        /// content returns default(T).
        /// </summary>
        protected async Task<T> ReadContentAsAsync<T>(HttpResponseMessage response,
            CancellationToken cancellationToken = default)
        {
            CheckForDisposed();

            bool isBadJson = false;

            if (IsJsonResponse(response))
            {
                try
                {
                    T result = await this.ReadJsonContentAsync<T>(response, cancellationToken).ConfigureAwait(false);
                    // Link values are set only when the result implements IProvideLinks. Values
                    // that fail to parse are skipped, and the rest keep their header order.
                    if (result is IProvideLinks && response.Headers.Contains("Link"))
                    {
                        var linkData = new List<LinkHeaderValue>();
                        foreach (var item in response.Headers.GetValues("Link"))
                        {
                            if (LinkHeaderValue.TryParse(item, out var linkValue))
                            {
                                linkData.Add(linkValue);
                            }
                        }

                        ((IProvideLinks)result).LinkHeaderValues = linkData.ToArray();
                    }

                    return result;
                }
                catch (JsonReaderException)
                {
                    // Only JsonReaderException is caught, and other exceptions from reading
                    // propagate. A bad JSON body leads to the mismatched-content message below.
                    isBadJson = true;
                }
            }

            // At this point a body exists but is either not JSON or not valid JSON.
            if (HasContent(response))
            {
                return await HandleInvalidContentType<T>(response, isBadJson).ConfigureAwait(false);
            }

            return default;
        }

        /// <summary>
        /// By default any status outside 200-299 counts as a failure. Overrides decide which
        /// replies HandleResponseAsync turns into exceptions.
        /// </summary>
        protected virtual bool ShouldThrowError(HttpResponseMessage response)
        {
            return !response.IsSuccessStatusCode;
        }

        /// <summary>
        /// False for a null response, a 204 reply, a reply to a HEAD request, missing content
        /// headers or an explicit length of 0. A null ContentLength, as for a body of unknown
        /// length, still counts as content.
        /// </summary>
        private bool HasContent(HttpResponseMessage response)
        {
            if (response != null && response.StatusCode != HttpStatusCode.NoContent
                && response.RequestMessage?.Method != HttpMethod.Head
                && response.Content?.Headers != null
                && response.Content.Headers.ContentLength != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// MediaType leaves out parameters, so application/json; charset=utf-8 matches, while other
        /// JSON types such as application/problem+json do not.
        /// </summary>
        private bool IsJsonResponse(HttpResponseMessage response)
        {
            return HasContent(response) &&
                   response.Content.Headers != null &&
                   response.Content.Headers.ContentType != null &&
                   !string.IsNullOrEmpty(response.Content.Headers.ContentType.MediaType) &&
                   string.Equals(JsonMediaType, response.Content.Headers.ContentType.MediaType,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes only Formatter, so the custom serializer settings decide how dates and null
        /// values are read.
        /// </summary>
        protected virtual async Task<T> ReadJsonContentAsync<T>(HttpResponseMessage response,
            CancellationToken cancellationToken)
        {
            return await response.Content.ReadAsAsync<T>(new[] { Formatter }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Always throws. T is there only so that the caller can return this call's result.
        /// </summary>
        private async Task<T> HandleInvalidContentType<T>(HttpResponseMessage response, bool isMismatchedContentType)
        {
            string contentType = response.Content?.Headers?.ContentType?.MediaType ?? "Unknown";

            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new System.IO.StreamReader(stream))
            {
                // Reads at most 4096 characters of the body into the message, and a short read
                // ends the loop. For a 1500-character body the first block reads 1024, the second
                // reads 476, and the loop stops with 1500 characters.
                const int blockSize = 1024;
                const int maxBlocks = 4; // at most 4 blocks of 1024 characters
                var buffer = new char[blockSize * maxBlocks];
                int charsRead = 0;
                for (int block = 0; block < maxBlocks; block++)
                {
                    int read = await reader.ReadAsync(buffer, block * blockSize, blockSize).ConfigureAwait(false);
                    charsRead += read;
                    if (read < blockSize)
                    {
                        break;
                    }
                }

                string responseContent = new string(buffer, 0, charsRead);
                throw new ZalvevelApiResponseException(response.StatusCode, isMismatchedContentType
                    ? "Mismatched response content type. " + contentType + " Response Content: " + responseContent
                    : "Invalid response content type: " + contentType + " Response Content: " + responseContent);
            }
        }

        private void CheckForDisposed()
        {
            if (_isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// The double check under the lock means concurrent calls dispose the client only once, and
        /// later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                lock (_disposeLock)
                {
                    if (!_isDisposed)
                    {
                        _isDisposed = true;
                        _client?.Dispose();
                    }
                }
            }
        }
    }
}
