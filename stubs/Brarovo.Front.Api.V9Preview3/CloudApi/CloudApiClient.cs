// Stand-in for the Front API contract: the Cloud API client types plug-ins exchange through external operations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Brarovo.Front.Api.CloudApi.Client.Contracts;

namespace Brarovo.Front.Api.CloudApi.Client
{
    [Serializable]
    public class CloudApiClientException : Exception
    {
        public CloudApiClientException(string message, Exception innerException = null) : base(message, innerException)
        {
        }

        protected CloudApiClientException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class HttpUnsuccessfulStatusCodeException : CloudApiClientException
    {
        public HttpUnsuccessfulStatusCodeException(HttpStatusCode statusCode, string responseBody)
            : base($"Service answered {(int)statusCode} {statusCode}: {responseBody}")
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        private HttpUnsuccessfulStatusCodeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            foreach (var entry in info)
            {
                if (entry.Name == nameof(StatusCode) && entry.Value != null)
                    StatusCode = (HttpStatusCode)Convert.ToInt32(entry.Value);
                else if (entry.Name == nameof(ResponseBody))
                    ResponseBody = Convert.ToString(entry.Value);
            }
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

    [Serializable]
    public sealed class ConnectionNotInitializedException : CloudApiClientException
    {
        public ConnectionNotInitializedException(string message) : base(message)
        {
        }
    }

    [Serializable]
    public sealed class ExchangeDisabledException : CloudApiClientException
    {
        public ExchangeDisabledException(string message) : base(message)
        {
        }
    }

    public static class ResponseExtensions
    {
        private const string HttpExceptionType = "iikoTransport.ServiceClient.HttpUnsuccessfulStatusCodeException, iikoTransport.ServiceClient";

        public static HttpUnsuccessfulStatusCodeException GetHttpException(this Response response)
        {
            if (response == null)
                throw new ArgumentNullException(nameof(response));
            if (response.ExceptionType != HttpExceptionType || string.IsNullOrEmpty(response.Body))
                return null;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(response.Body)))
            {
                var body = (HttpExceptionBody)new DataContractJsonSerializer(typeof(HttpExceptionBody)).ReadObject(stream);
                return new HttpUnsuccessfulStatusCodeException((HttpStatusCode)body.StatusCode, body.ResponseBody);
            }
        }

        [DataContract]
        private sealed class HttpExceptionBody
        {
            [DataMember] public int StatusCode { get; set; }
            [DataMember] public string ResponseBody { get; set; }
        }
    }
}

namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
    public enum CloudApiConnectionStatus
    {
        Disabled,
        Enabled
    }

    public sealed class CallSettings
    {
        public CallSettings(Guid correlationId, TimeSpan timeout, IDictionary<string, string> headers = null)
        {
            CorrelationId = correlationId;
            Timeout = timeout;
            Headers = headers;
        }

        public Guid CorrelationId { get; }
        public TimeSpan Timeout { get; }
        public IDictionary<string, string> Headers { get; }
    }

    public sealed class Request
    {
        public Request(string route, string body, CallSettings callSettings, bool returnStream = false)
        {
            Route = route ?? throw new ArgumentNullException(nameof(route));
            Body = body;
            CallSettings = callSettings ?? throw new ArgumentNullException(nameof(callSettings));
            ReturnStream = returnStream;
        }

        public string Route { get; }
        public string Body { get; }
        public CallSettings CallSettings { get; }
        public bool ReturnStream { get; }
    }

    public sealed class Response
    {
        public Response(string body, string exceptionType, Stream stream)
        {
            Body = body;
            ExceptionType = exceptionType;
            Stream = stream;
        }

        public string Body { get; }
        public string ExceptionType { get; }
        public Stream Stream { get; }
    }
}
