// Stand-in for the cloud transport's service client library: the HTTP transport of the service calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using iikoTransport.Common.Contracts;
using iikoTransport.Logging;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Exceptions;
using iikoTransport.TransportService.Contracts.Exceptions;

namespace iikoTransport.ServiceClient
{
    // POSTs a JSON body with the call settings' headers; a 2xx answer's body is returned as is.
    // A non-2xx answer whose body is {"type": "<exception name>", "message": "...", ...} is thrown as that exception
    // (extra fields: "handshakeInterval" (TimeSpan text) for ExchangeDisabledException, "orderId" for OrderNotFoundException,
    // "requeueRequired" for TransportException); any other non-2xx answer throws HttpUnsuccessfulStatusCodeException.
    // A service that cannot be reached is tried again up to MethodCallSettings.Attempts times within the timeout.
    public class HttpServiceClientTransport
    {
        private static readonly Dictionary<string, Func<string, JObject, Exception>> KnownExceptions =
            new Dictionary<string, Func<string, JObject, Exception>>(StringComparer.Ordinal)
            {
                [nameof(ExchangeDisabledException)] = (message, body) =>
                    new ExchangeDisabledException(message, TimeSpan.Parse((string)Field(body, "handshakeInterval") ?? "00:01:00")),
                [nameof(InvalidFingerPrintsException)] = (message, body) => new InvalidFingerPrintsException(message),
                [nameof(ExternalSystemNotFoundException)] = (message, body) => new ExternalSystemNotFoundException(message),
                [nameof(ConnectionNotInitializedException)] = (message, body) => new ConnectionNotInitializedException(message),
                [nameof(OrderNotFoundException)] = (message, body) => new OrderNotFoundException((Guid?)Field(body, "orderId") ?? Guid.Empty),
                [nameof(TransportException)] = (message, body) => new TransportException(message, (bool?)Field(body, "requeueRequired") ?? false),
                ["TransportRequeueRequiredException"] = (message, body) => new TransportException(message, true)
            };

        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

        private readonly HttpClient httpClient;
        private readonly ILog log;

        public HttpServiceClientTransport(HttpClient httpClient, ILog log)
        {
            this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            this.log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public async Task<string> PostAsync(Uri uri, string body, MethodCallSettings settings)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            for (var attempt = 1; ; attempt++)
            {
                var remaining = settings.Remaining;
                if (remaining <= TimeSpan.Zero)
                    throw new TimeoutException($"Call {uri} [{settings.CorrelationId}] timed out after {settings.Timeout}.");

                using (var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new StringContent(body ?? string.Empty, Encoding.UTF8, "application/json") })
                using (var cancellation = new CancellationTokenSource(remaining))
                {
                    foreach (var header in settings.Headers)
                        request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                    HttpResponseMessage response;
                    try
                    {
                        log.Debug($"POST {uri} [{settings.CorrelationId}], attempt {attempt}.");
                        response = await httpClient.SendAsync(request, cancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                    {
                        throw new TimeoutException($"Call {uri} [{settings.CorrelationId}] timed out after {settings.Timeout}.");
                    }
                    catch (HttpRequestException e) when (attempt < settings.Attempts)
                    {
                        log.Warn($"POST {uri} [{settings.CorrelationId}] failed: {e.Message}; trying again.");
                        response = null;
                    }

                    if (response == null)
                    {
                        await Task.Delay(RetryDelay < settings.Remaining ? RetryDelay : TimeSpan.Zero).ConfigureAwait(false);
                        continue;
                    }

                    using (response)
                    {
                        var responseBody = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                            return responseBody;

                        var exceptionType = GetExceptionType(responseBody);
                        log.Warn($"POST {uri} [{settings.CorrelationId}] answered {(int)response.StatusCode} {exceptionType}.");
                        if (exceptionType != null)
                            await ThrowTransportException(response, exceptionType).ConfigureAwait(false);
                        throw new HttpUnsuccessfulStatusCodeException(response.StatusCode, responseBody);
                    }
                }
            }
        }

        protected virtual async Task ThrowTransportException(HttpResponseMessage response, string exceptionType)
        {
            var body = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            var message = (string)Field(body, "message");
            var shortName = exceptionType.Split(',')[0].Trim();
            shortName = shortName.Substring(shortName.LastIndexOf('.') + 1);
            throw KnownExceptions.TryGetValue(shortName, out var create)
                ? create(message, body)
                : new TransportException($"{exceptionType}: {message}");
        }

        private static string GetExceptionType(string responseBody)
        {
            try
            {
                return JToken.Parse(responseBody ?? string.Empty) is JObject body ? (string)Field(body, "type") : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static JToken Field(JObject body, string name) => body.GetValue(name, StringComparison.OrdinalIgnoreCase);
    }
}
