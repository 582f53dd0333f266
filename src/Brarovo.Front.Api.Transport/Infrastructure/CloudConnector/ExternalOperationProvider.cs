/*
 * Exposes Cloud API calls to other plugins as registered external operations and forwards them
 * through a transport service client. Handshake worker events build that client once the server
 * URI is known and store the latest handshake result, both under a reader-writer lock. The older
 * "Call" and newer "CloudApiCall" operations follow one path: check client and credentials, check
 * the route against the handshake's allowed modules, add auth, organization, terminal and license
 * headers, call synchronously, and turn failures into responses carrying a serialized exception.
 * Two more operations pass order external-data changes to a notifier; Dispose unregisters all four
 * and releases the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Annotations;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.MessagesQueue;
using Brarovo.Front.Api.Transport.UpdateOrder;
using iikoTransport.Common.Contracts;
using iikoTransport.ServiceClient;
using iikoTransport.TransportService.Client;
using iikoTransport.TransportService.Contracts;
using iikoTransport.Utils;
using HttpUnsuccessfulStatusCodeException = Brarovo.Front.Api.CloudApi.Client.HttpUnsuccessfulStatusCodeException;
using contracts_ConnectionNotInitializedException =
    Brarovo.Front.Api.iikoTransport.Contracts.Exceptions.ConnectionNotInitializedException;
using
    contracts_ExchangeDisabledException = Brarovo.Front.Api.iikoTransport.Contracts.Exceptions.ExchangeDisabledException;
using contracts_Request = Brarovo.Front.Api.iikoTransport.Contracts.Request;
using contracts_Response = Brarovo.Front.Api.iikoTransport.Contracts.Response;

namespace Brarovo.Front.Api.Transport.Infrastructure.CloudConnector
{
    public class ExternalOperationProvider : IDisposable
    {
        /// <summary>
        /// Header names callers may not set as custom headers, matched case-insensitively in
        /// CheckAndAddCustomHeaders; each appears with and without its Trn prefix, e.g.
        /// TrnTerminalId and TerminalId. Every stripped name differs from its full name, so
        /// Distinct removes nothing from the current list.
        /// </summary>
        private static readonly string[] TrnSystemHeaders = new[]
        {
            "TrnAppType",
            RemoveTrnPrefixFromHeader("TrnAppType"),

            "TrnAppId",
            RemoveTrnPrefixFromHeader("TrnAppId"),

            "TrnPassword",
            RemoveTrnPrefixFromHeader("TrnPassword"),

            "TrnOrganizationId",
            RemoveTrnPrefixFromHeader("TrnOrganizationId"),

            "TrnTerminalId",
            RemoveTrnPrefixFromHeader("TrnTerminalId"),

            "TrnLicenseModuleId",
            RemoveTrnPrefixFromHeader("TrnLicenseModuleId"),

            "TrnCorrelationId",
            RemoveTrnPrefixFromHeader("TrnCorrelationId"),
        }.Distinct().ToArray();

        /// <summary>
        /// Guards transportServiceClient and handshakeResult: the handshake events take the write
        /// lock to replace them, and the call paths hold the read lock for the whole call, so a
        /// replacement waits until in-flight calls have finished.
        /// </summary>
        private readonly ReaderWriterLockSlim lockSlim = new ReaderWriterLockSlim();

        private readonly IMethodCallSettingsFactory methodCallSettingsFactory;
        private readonly IDisposable callTransportOperation;
        private readonly IDisposable callTransportOperationNew;
        private readonly IDisposable orderExternalDataUpdated;
        private readonly IDisposable orderExternalDataDeleted;
        /// <summary>
        /// Null until the first TransportServerUriInitialized event; calls made before that get a
        /// ConnectionNotInitializedException response.
        /// </summary>
        private ITransportServiceClient transportServiceClient;
        /// <summary>
        /// Latest handshake result; null until the first HandshakeResultChanged event, and null
        /// Credentials in it make calls answer with an ExchangeDisabledException response.
        /// </summary>
        private HandshakeResult handshakeResult;
        private readonly OrderExternalChangeNotifier orderExternalChangeNotifier;
        private const string ServiceName = "CloudApiService";
        private const string OrderExternalDataUpdatedOperationName = "OrderExternalDataUpdated";
        private const string OrderExternalDataDeletedOperationName = "OrderExternalDataDeleted";

        public ExternalOperationProvider(HandshakeWorker handshakeWorker,
            IMethodCallSettingsFactory methodCallSettingsFactory, MessagesQueueManager messagesQueueManager)
        {
            if (handshakeWorker == null)
            {
                throw new ArgumentNullException(nameof(handshakeWorker));
            }

            this.methodCallSettingsFactory = methodCallSettingsFactory ??
                                             throw new ArgumentNullException(nameof(methodCallSettingsFactory));

            orderExternalChangeNotifier = new OrderExternalChangeNotifier(messagesQueueManager);
            // Each URI event builds a new HttpClient and client; the proxy transport shares that
            // HttpClient, so failed calls throw ProxyTransportException carrying the server's
            // exception type and body.
            handshakeWorker.TransportServerUriInitialized += transportServerUri =>
            {
                var clientOptions = new TransportServiceClientOptions(transportServerUri);

                var httpClient = new HttpClient();
                var transport = new ProxyTransportExceptionServiceClient(httpClient);

                using (lockSlim.GetWriteLock())
                {
                    transportServiceClient = new TransportServiceClient(
                        httpClient,
                        clientOptions,
                        this.methodCallSettingsFactory,
                        PluginContextEx.Log,
                        transport
                    );
                }
            };

            handshakeWorker.HandshakeResultChanged += handshakeResult =>
            {
                using (lockSlim.GetWriteLock())
                {
                    this.handshakeResult = handshakeResult;
                }
            };

            // Registered in the constructor, so the operations can be called before any handshake
            // event; the call paths answer with a not-initialized response until both events have
            // arrived.
            callTransportOperation = PluginContext.Operations
                .RegisterExternalOperation<contracts_Request, contracts_Response>(
                    "iikoTransport",
                    "Call",
                    x => CallTransport(x.Item1, x.Item2, x.Item3, x.Item4));

            callTransportOperationNew = InitClientNew();

            orderExternalDataUpdated = PluginContext.Operations.RegisterExternalOperation<(Guid, string[]), bool>(
                ServiceName, OrderExternalDataUpdatedOperationName,
                x => OnOrderExternalDataUpdated(x.Item1, x.Item2, x.Item3,
                    x.Item4));
            orderExternalDataDeleted = PluginContext.Operations.RegisterExternalOperation<(Guid, string[]), bool>(
                ServiceName, OrderExternalDataDeletedOperationName,
                x => OnOrderExternalDataDeleted(x.Item1, x.Item2, x.Item3,
                    x.Item4));
        }

        private bool OnOrderExternalDataUpdated((Guid, string[]) request, string callerPluginName,
            int callerPluginModuleId,
            Guid callerTerminalId)
        {
            try
            {
                // A null or empty key list is rejected before the notifier is called; the
                // exception is logged in the catch and rethrown to the calling plugin.
                if (request.Item2 == null || !request.Item2.Any())
                {
                    throw new ArgumentException("Request doesn`t contains external data keys.");
                }

                PluginContext.Log.Info($"OrderExternalDataUpdated: [CallerPluginName: {callerPluginName}, " +
                                       $"CallerPluginModuleId: {callerPluginModuleId}, CallerTerminalId: {callerTerminalId}].");
                orderExternalChangeNotifier.OrderExternalDataUpdated(request.Item1, request.Item2);
                return true;
            }
            catch (Exception e)
            {
                PluginContext.Log.Info($"Error occured during OrderExternalDataUpdated: {e}");
                throw;
            }
        }

        private bool OnOrderExternalDataDeleted((Guid, string[]) request, string callerPluginName,
            int callerPluginModuleId,
            Guid callerTerminalId)
        {
            try
            {
                // Same validation and error handling as OnOrderExternalDataUpdated, but the keys
                // go to the notifier's deleted path.
                if (request.Item2 == null || !request.Item2.Any())
                {
                    throw new ArgumentException("Request doesn`t contains external data keys.");
                }

                PluginContext.Log.Info($"OrderExternalDataDeleted: [CallerPluginName: {callerPluginName}, " +
                                       $"CallerPluginModuleId: {callerPluginModuleId}, CallerTerminalId: {callerTerminalId}].");
                orderExternalChangeNotifier.OrderExternalDataDeleted(request.Item1, request.Item2);
                return true;
            }
            catch (Exception e)
            {
                PluginContext.Log.Info($"Error occured during OrderExternalDataDeleted: {e}");
                throw;
            }
        }

        /// <summary>
        /// Handles the older operation. Null arguments throw; a missing client, handshake or
        /// credentials come back as responses rather than exceptions, while a disallowed route
        /// throws after logging. Everything after the argument checks runs inside the read lock,
        /// including the blocking call made by GetResponse.
        /// </summary>
        private contracts_Response CallTransport(
            [NotNull] contracts_Request request,
            [NotNull] string callerPluginName, int callerPluginModuleId,
            Guid callerTerminalId)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (callerPluginName == null)
            {
                throw new ArgumentNullException(nameof(callerPluginName));
            }

            using (lockSlim.GetReadLock())
            {
                if (transportServiceClient == null || handshakeResult == null)
                {
                    return GetResponseFromException(new contracts_ConnectionNotInitializedException(
                        "Connection with Cloud API is not initialized yet."));
                }

                if (handshakeResult.Credentials == null)
                {
                    return GetResponseFromException(new contracts_ExchangeDisabledException(
                        "Exchage with Cloud API disabled. Please enable exchange for current group in Main web application (Cloud API settings)."));
                }

                PluginContext.Log.Info("Redirect iikoTransport.Call: Request [" +
                                       $"CorrelationId: \"{request.CallSettings.CorrelationId}\", " +
                                       $"Timeout: \"{request.CallSettings.Timeout}\", " +
                                       $"Route: \"{request.Route}\", " +
                                       request.Body.LogBody() + "]");

                // The module is the route's first path segment: for route "orders/get" the check
                // gets "orders", the full route and the caller's module id.
                if (!Utils.IsRouteAllowed(handshakeResult.AllowedRequestModules, request.Route.Split('/')[0],
                    request.Route, callerPluginModuleId))
                {
                    ThrowException(
                        $"Method {request.Route} is not allowed for plugin {callerPluginName}");
                }

                var response = GetResponse(
                    request, callerTerminalId, callerPluginModuleId
                );

                // Logs at error level when the response carries an exception type, otherwise at
                // info.
                void WriteLog(string message)
                {
                    if (string.IsNullOrWhiteSpace(response.ExceptionType))
                    {
                        PluginContext.Log.Info(message);
                        return;
                    }

                    PluginContext.Log.Error(message);
                }

                // When the response holds a serialized HTTP status exception, the log shows its
                // numeric code, status name and response body instead of the raw JSON, e.g. "404
                // NotFound" followed by the body.
                var httpException = GetHttpException(response);
                var body = httpException == null
                    ? response.Body
                    : $"{(int)httpException.StatusCode} {httpException.StatusCode} {httpException.ResponseBody}";
                WriteLog("Redirect iikoTransport.Call: Response [" +
                         $"CorrelationId: \"{request.CallSettings.CorrelationId}\", " +
                         $"ExceptionType: \"{response.ExceptionType}\", " +
                         body.LogBody() + "]");

                return response;
            }
        }

        /// <summary>
        /// Same flow as CallTransport for the newer operation, whose request types also let callers
        /// add custom headers and ask for the result as a stream.
        /// </summary>
        private Response CallTransportNew(
            [NotNull] Request request,
            [NotNull] string callerPluginName, int callerPluginModuleId,
            Guid callerTerminalId)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (callerPluginName == null)
            {
                throw new ArgumentNullException(nameof(callerPluginName));
            }

            using (lockSlim.GetReadLock())
            {
                if (transportServiceClient == null || handshakeResult == null)
                {
                    return GetResponseFromExceptionNew(new ConnectionNotInitializedException(
                        "Connection with Cloud API is not initialized yet."));
                }

                if (handshakeResult.Credentials == null)
                {
                    return GetResponseFromExceptionNew(new ExchangeDisabledException(
                        "Exchage with Cloud API disabled. Please enable exchange for current group in Main web application (Cloud API settings)."));
                }

                PluginContext.Log.Info("Redirect CloudApiOut.CloudApiCall: Request [" +
                                       $"CorrelationId: \"{request.CallSettings.CorrelationId}\", " +
                                       $"Timeout: \"{request.CallSettings.Timeout}\", " +
                                       $"Route: \"{request.Route}\", " +
                                       request.Body.LogBody() + "]");

                if (!Utils.IsRouteAllowed(handshakeResult.AllowedRequestModules, request.Route.Split('/')[0],
                    request.Route, callerPluginModuleId))
                {
                    ThrowException(
                        $"Method {request.Route} is not allowed for plugin {callerPluginName}");
                }

                var response = GetResponseNew(
                    request, callerTerminalId, callerPluginModuleId
                );

                void WriteLog(string message)
                {
                    if (string.IsNullOrWhiteSpace(response.ExceptionType))
                    {
                        PluginContext.Log.Info(message);
                        return;
                    }

                    PluginContext.Log.Error(message);
                }

                // GetHttpException takes the older response type, so the body and exception type
                // are copied into one just for logging.
                var httpException = GetHttpException(new contracts_Response(response.Body, response.ExceptionType));
                var body = httpException == null
                    ? response.Body
                    : $"{(int)httpException.StatusCode} {httpException.StatusCode} {httpException.ResponseBody}";
                WriteLog("Redirect CloudApiOut.CloudApiCall: Response [" +
                         $"CorrelationId: \"{request.CallSettings.CorrelationId}\", " +
                         $"ExceptionType: \"{response.ExceptionType}\", " +
                         body.LogBody() + "]");

                return response;
            }
        }

        private IDisposable InitClientNew()
        {
            return PluginContext.Operations.RegisterExternalOperation<Request, Response>(
                "CloudApiOut",
                "CloudApiCall",
                caller => CallTransportNew(caller.Item1, caller.Item2, caller.Item3, caller.Item4));
        }

        /// <summary>
        /// Reads handshakeResult and transportServiceClient directly, so it relies on the caller
        /// holding the read lock and having checked both for null. Headers carry auth from the
        /// handshake credentials, the organization id (null when the handshake has none), the
        /// caller's terminal id and the caller's module id as TrnLicenseModuleId.
        /// </summary>
        private contracts_Response GetResponse(
            contracts_Request request, Guid terminalId, int callerPluginModuleId)
        {
            var callSettings =
                methodCallSettingsFactory.CreateWithTimeout(request.CallSettings.CorrelationId,
                    request.CallSettings.Timeout);
            HttpHelper.AddAuth(callSettings, handshakeResult.Credentials, request.CallSettings.CorrelationId);
            callSettings.Headers.SetOrganizationId(handshakeResult.OrganizationId?.ToString());
            callSettings.Headers.SetTerminalId(terminalId.ToString());
            callSettings.Headers.Add("TrnLicenseModuleId", callerPluginModuleId.ToString());

            try
            {
                // The call is waited on synchronously: the JSON body is parsed to an object, sent,
                // and the result serialized back to JSON. A ProxyTransportException keeps the
                // server's own exception type and body; any other exception is serialized locally.
                var response = transportServiceClient.Call<object, object>(request.Route, request.Body.FromJson(),
                    callSettings).GetAwaiter().GetResult();
                return new contracts_Response(response.ToJson(), exceptionType: null);
            }
            catch (ProxyTransportException e)
            {
                return new contracts_Response(e.TransportExceptionBody, e.TransportExceptionType);
            }
            catch (Exception e)
            {
                return GetResponseFromException(e);
            }
        }

        private Response GetResponseNew(
            Request request, Guid terminalId, int callerPluginModuleId)
        {
            var callSettings =
                methodCallSettingsFactory.CreateWithTimeout(request.CallSettings.CorrelationId,
                    request.CallSettings.Timeout);
            HttpHelper.AddAuth(callSettings, handshakeResult.Credentials, request.CallSettings.CorrelationId);
            callSettings.Headers.SetOrganizationId(handshakeResult.OrganizationId?.ToString());
            callSettings.Headers.SetTerminalId(terminalId.ToString());
            callSettings.Headers.Add("TrnLicenseModuleId", callerPluginModuleId.ToString());
            // Custom headers are added after the system headers, and any name matching a system
            // header throws before the call is made.
            CheckAndAddCustomHeaders(request.CallSettings.Headers, callSettings);

            try
            {
                var result = transportServiceClient.Call(request.Route, request.Body, callSettings).GetAwaiter()
                    .GetResult();
                // With ReturnStream the result comes back as a stream and the body is null;
                // otherwise the result is the body.
                return request.ReturnStream
                    ? new Response(null, null, result.ToStream())
                    : new Response(result, null, null);
            }
            catch (ProxyTransportException e)
            {
                return new Response(e.TransportExceptionBody, e.TransportExceptionType, null);
            }
            catch (Exception e)
            {
                return GetResponseFromExceptionNew(e);
            }
        }

        /// <summary>
        /// The type name is the full type name, a comma and space, then the assembly's simple name,
        /// the same form GetHttpException compares against; the exception itself is serialized as
        /// JSON into the body.
        /// </summary>
        private contracts_Response GetResponseFromException<T>(T exception) where T : Exception
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            var exceptionType = exception.GetType();
            var exceptionTypeName = exceptionType.FullName + ", " + exceptionType.Assembly.GetName().Name;
            return new contracts_Response(exception.ToJson(), exceptionTypeName);
        }

        private Response GetResponseFromExceptionNew<T>(T exception) where T : Exception
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            var exceptionType = exception.GetType();
            var exceptionTypeName = exceptionType.FullName + ", " + exceptionType.Assembly.GetName().Name;
            return new Response(exception.ToJson(), exceptionTypeName, null);
        }

        /// <summary>
        /// Matches only that exact type string; any other exception type, including null, gives
        /// null.
        /// </summary>
        private static HttpUnsuccessfulStatusCodeException GetHttpException(contracts_Response response)
            => response.ExceptionType ==
               "iikoTransport.ServiceClient.HttpUnsuccessfulStatusCodeException, iikoTransport.ServiceClient"
                ? response.Body.FromJson<HttpUnsuccessfulStatusCodeException>()
                : null;

        /// <summary>
        /// Unregisters the four external operations before disposing the lock.
        /// </summary>
        public void Dispose()
        {
            callTransportOperation.Dispose();
            callTransportOperationNew.Dispose();
            orderExternalDataUpdated.Dispose();
            orderExternalDataDeleted.Dispose();
            lockSlim.Dispose();
        }

        /// <summary>
        /// A null or empty map adds nothing. Each header is logged by name, then rejected if it
        /// matches a system header in any letter case, e.g. "terminalid", otherwise set,
        /// overwriting a same-named header already present.
        /// </summary>
        private static void CheckAndAddCustomHeaders(
            IDictionary<string, string> customHeaders, MethodCallSettings callSettings)
        {
            if (customHeaders?.Any() != true)
            {
                return;
            }

            foreach (var header in customHeaders)
            {
                PluginContext.Log.Info("Adding custom header: " + header.Key + ".");

                if (TrnSystemHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
                {
                    ThrowException("CloudApi system headers couldn't be added manually.");
                }

                callSettings.Headers[header.Key] = header.Value;
            }
        }

        /// <summary>
        /// Strips a leading "Trn" in any letter case: "TrnAppId" gives "AppId"; names without the
        /// prefix come back unchanged.
        /// </summary>
        private static string RemoveTrnPrefixFromHeader(string header) =>
            header.StartsWith("Trn", StringComparison.OrdinalIgnoreCase) ? header.Substring("Trn".Length) : header;

        /// <summary>
        /// Logs the message at error level, then throws a plain Exception with it; in the call
        /// paths it is raised outside the try blocks, so it reaches the calling plugin instead of
        /// becoming a response.
        /// </summary>
        private static void ThrowException(string errorText)
        {
            PluginContext.Log.Error(errorText);
            throw new Exception(errorText);
        }
    }
}
