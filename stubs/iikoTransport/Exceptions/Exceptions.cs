// Stand-in for the cloud transport's exceptions: the errors the service reports and the client throws.
using System;
using System.Net;

namespace iikoTransport.Common.Contracts
{
    public class TransportException : Exception
    {
        public TransportException(string message, bool requeueRequired = false, Exception innerException = null)
            : base(message, innerException)
        {
            RequeueRequired = requeueRequired;
        }

        // The message that caused it may be handled again later (the listener puts it back into its queue).
        public bool RequeueRequired { get; }
    }
}

namespace iikoTransport.TransportService.Contracts.Exceptions
{
    using iikoTransport.Common.Contracts;

    public class ExchangeDisabledException : TransportException
    {
        public ExchangeDisabledException(string message, TimeSpan handshakeInterval) : base(message)
        {
            HandshakeInterval = handshakeInterval;
        }

        public TimeSpan HandshakeInterval { get; }
    }

    public class InvalidFingerPrintsException : TransportException
    {
        public InvalidFingerPrintsException(string message) : base(message)
        {
        }
    }

    public class ExternalSystemNotFoundException : TransportException
    {
        public ExternalSystemNotFoundException(string message) : base(message)
        {
        }
    }

    public class ConnectionNotInitializedException : TransportException
    {
        public ConnectionNotInitializedException(string message) : base(message)
        {
        }
    }
}

namespace iikoTransport.OrdersService.Contracts.Front.Outcoming.Exceptions
{
    using iikoTransport.Common.Contracts;

    public class OrderNotFoundException : TransportException
    {
        public OrderNotFoundException(Guid orderId) : base($"Order {orderId} not found.")
        {
        }
    }

    public class CancelOrderCommonException : TransportException
    {
        public CancelOrderCommonException(string message) : base(message)
        {
        }
    }
}

namespace iikoTransport.ServiceClient
{
    using System.Runtime.Serialization;

    // Serializable with its status code and body: its JSON is handed to other plug-ins, which read them back.
    [Serializable]
    public class HttpUnsuccessfulStatusCodeException : Exception
    {
        public HttpUnsuccessfulStatusCodeException(HttpStatusCode statusCode, string responseBody)
            : base($"Service answered {(int)statusCode} {statusCode}: {responseBody}")
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        public HttpStatusCode StatusCode { get; }

        public string ResponseBody { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(StatusCode), (int)StatusCode);
            info.AddValue(nameof(ResponseBody), ResponseBody);
        }
    }
}
