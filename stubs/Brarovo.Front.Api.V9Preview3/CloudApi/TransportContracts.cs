// Stand-in for the Front API contract: the older "iikoTransport.Call" external-operation contracts (not the cloud client library).
using System;

namespace Brarovo.Front.Api.iikoTransport.Contracts
{
    public sealed class CallSettings
    {
        public CallSettings(Guid correlationId, TimeSpan timeout)
        {
            CorrelationId = correlationId;
            Timeout = timeout;
        }

        public Guid CorrelationId { get; }
        public TimeSpan Timeout { get; }
    }

    public sealed class Request
    {
        public Request(string route, string body, CallSettings callSettings)
        {
            Route = route ?? throw new ArgumentNullException(nameof(route));
            Body = body;
            CallSettings = callSettings ?? throw new ArgumentNullException(nameof(callSettings));
        }

        public string Route { get; }
        public string Body { get; }
        public CallSettings CallSettings { get; }
    }

    public sealed class Response
    {
        public Response(string body, string exceptionType)
        {
            Body = body;
            ExceptionType = exceptionType;
        }

        public string Body { get; }
        public string ExceptionType { get; }
    }
}

namespace Brarovo.Front.Api.iikoTransport.Contracts.Exceptions
{
    [Serializable]
    public sealed class ConnectionNotInitializedException : Exception
    {
        public ConnectionNotInitializedException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public sealed class ExchangeDisabledException : Exception
    {
        public ExchangeDisabledException(string message) : base(message)
        {
        }
    }
}
