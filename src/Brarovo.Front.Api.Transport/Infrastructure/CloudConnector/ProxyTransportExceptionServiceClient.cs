/*
 * Replaces the base HTTP transport's exception with a ProxyTransportException holding the reported
 * type name and the response body read as a string, so the server's error is not deserialized
 * here. ExternalOperationProvider catches it and puts both values into its responses.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using iikoTransport.ServiceClient;

namespace Brarovo.Front.Api.Transport.Infrastructure.CloudConnector
{
    public class ProxyTransportExceptionServiceClient : HttpServiceClientTransport
    {
        public ProxyTransportExceptionServiceClient(HttpClient httpClient) : base(httpClient, PluginContextEx.Log)
        {
        }

        protected override async Task ThrowTransportException(HttpResponseMessage response, string exceptionType)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (exceptionType == null)
            {
                throw new ArgumentNullException(nameof(exceptionType));
            }

            string transportExceptionBody = await response.Content.ReadAsStringAsync();
            throw new ProxyTransportException(exceptionType, transportExceptionBody);
        }
    }
}
