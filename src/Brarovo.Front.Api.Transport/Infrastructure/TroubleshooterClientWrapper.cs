/*
 * Provides one shared WCF client for the local troubleshooter service, created once when the type
 * is initialized, with a basic HTTP binding and a raised limit on received message size.
 */
using System.ServiceModel;
using Brarovo.Front.Api.Transport.TroubleShooterService;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public static class TroubleshooterClientWrapper
    {
        private const string endpointAddress = "http://localhost:8510/TroubleshooterWcfService/";
        /// <summary>
        /// 50 * 1024 * 1024 = 52,428,800 bytes, the largest reply the binding will accept.
        /// </summary>
        private const long maxReceivedMessageSize = 50 * 1024 * 1024;

        public static TroubleshooterWcfServiceClient Instance { get; } = GetInstance();

        private static TroubleshooterWcfServiceClient GetInstance()
        {
            var binding = new BasicHttpBinding { MaxReceivedMessageSize = maxReceivedMessageSize };
            var endpoint = new EndpointAddress(endpointAddress);
            return new TroubleshooterWcfServiceClient(binding, endpoint);
        }
    }
}
