/*
 * Carries the exception type name and raw body that a transport server reported for a failed call,
 * so they can be passed on unchanged; both values are required and null throws.
 */
using System;

namespace Brarovo.Front.Api.Transport.Infrastructure.CloudConnector
{
    public class ProxyTransportException : Exception
    {
        public ProxyTransportException(string transportExceptionType, string transportExceptionBody)
        {
            TransportExceptionType = transportExceptionType ?? throw new ArgumentNullException(nameof(transportExceptionType));
            TransportExceptionBody = transportExceptionBody ?? throw new ArgumentNullException(nameof(transportExceptionBody));
        }

        public string TransportExceptionType { get; }
        public string TransportExceptionBody { get; }
    }
}
