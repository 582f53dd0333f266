/*
 * Registers a CloudAPI IsAvailable operation that answers true only once the transport server URI
 * has been set and the latest handshake result has credentials. A later handshake without
 * credentials turns the answer back to false; the URI flag is never cleared. Dispose unregisters
 * the operation.
 */
using System;

namespace Brarovo.Front.Api.Transport.Infrastructure.CloudConnector
{
    public class ServerConnectionChecker : IDisposable
    {
        private bool uriInitialized;
        private bool handshakeSuccess;
        private readonly IDisposable checkOperation;

        public ServerConnectionChecker(HandshakeWorker handshakeWorker)
        {
            handshakeWorker.TransportServerUriInitialized += _ => { uriInitialized = true; };
            handshakeWorker.HandshakeResultChanged += handshakeResult =>
            {
                handshakeSuccess = handshakeResult?.Credentials != null;
            };

            checkOperation = PluginContext.Operations.RegisterExternalOperation<object, bool>(
                "CloudAPI",
                "IsAvailable",
                _ => uriInitialized && handshakeSuccess);
        }

        public void Dispose()
        {
            checkOperation.Dispose();
        }
    }
}
