// Stand-in for the cloud transport service's HTTP client (TransportService.Client).
// Every call is an HTTP POST of the JSON request to "<server address>/<route>" (see HttpServiceClientTransport for errors):
//   HandshakeFront   -> POST <uri>/Transport/HandshakeFront   (HandshakeRequest -> FrontHandshakeResponse)
//   GetFrontUpdates  -> POST <uri>/Transport/GetFrontUpdates  (GetFrontUpdatesRequest -> JSON array of queue items, as text)
//   Call(route, ...) -> POST <uri>/<route>, e.g. Sync/NotifyEntityChanged, Plugins/SentMessagesInfo, Orders/SaveOrder, any proxied route.
// Headers (MethodCallSettings.Headers): TrnAppType, TrnAppId, TrnPassword, TrnCorrelationId, TrnOrganizationId, TrnTerminalId,
//   TrnLicenseModuleId, TrnWorkload, TrnTimeout (ms the service may spend), plus custom headers of proxied calls.
using System;
using System.Net.Http;
using System.Threading.Tasks;
using iikoTransport.Logging;
using iikoTransport.ServiceClient;
using iikoTransport.TransportService.Contracts;
using iikoTransport.Utils;

namespace iikoTransport.TransportService.Client
{
    public interface ITransportServiceClient
    {
        Task<FrontHandshakeResponse> HandshakeFront(HandshakeRequest request, MethodCallSettings settings);

        Task<string> GetFrontUpdates(GetFrontUpdatesRequest request, MethodCallSettings settings);

        Task<TResponse> Call<TRequest, TResponse>(string route, TRequest request, MethodCallSettings settings);

        Task<string> Call(string route, string body, MethodCallSettings settings);
    }

    public sealed class TransportServiceClientOptions
    {
        public TransportServiceClientOptions(string serverUri)
        {
            if (string.IsNullOrWhiteSpace(serverUri))
                throw new ArgumentNullException(nameof(serverUri));
            ServerUri = new Uri(serverUri.TrimEnd('/') + "/");
        }

        public Uri ServerUri { get; }
    }

    public class TransportServiceClient : ITransportServiceClient
    {
        public const string HandshakeFrontRoute = "Transport/HandshakeFront";
        public const string GetFrontUpdatesRoute = "Transport/GetFrontUpdates";

        private readonly TransportServiceClientOptions options;
        private readonly IMethodCallSettingsFactory methodCallSettingsFactory;
        private readonly HttpServiceClientTransport transport;

        public TransportServiceClient(HttpClient httpClient, TransportServiceClientOptions options,
            IMethodCallSettingsFactory methodCallSettingsFactory, ILog log, HttpServiceClientTransport transport = null)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.methodCallSettingsFactory = methodCallSettingsFactory ?? throw new ArgumentNullException(nameof(methodCallSettingsFactory));
            this.transport = transport ?? new HttpServiceClientTransport(httpClient, log);
        }

        public Task<FrontHandshakeResponse> HandshakeFront(HandshakeRequest request, MethodCallSettings settings)
        {
            return Call<HandshakeRequest, FrontHandshakeResponse>(HandshakeFrontRoute, request, settings);
        }

        public Task<string> GetFrontUpdates(GetFrontUpdatesRequest request, MethodCallSettings settings)
        {
            return Call(GetFrontUpdatesRoute, request.ToJson(), settings);
        }

        public async Task<TResponse> Call<TRequest, TResponse>(string route, TRequest request, MethodCallSettings settings)
        {
            var response = await Call(route, request.ToJson(), settings).ConfigureAwait(false);
            return response.FromJson<TResponse>();
        }

        public Task<string> Call(string route, string body, MethodCallSettings settings)
        {
            if (string.IsNullOrWhiteSpace(route))
                throw new ArgumentNullException(nameof(route));
            var uri = new Uri(options.ServerUri, route.TrimStart('/'));
            return transport.PostAsync(uri, body, settings ?? methodCallSettingsFactory.CreateDefault(Guid.NewGuid()));
        }
    }
}
