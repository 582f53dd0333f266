/*
 * Extension methods that put the front plugin's authentication headers on service call settings:
 * app type, app id, password and correlation id.
 */
using System;

using iikoTransport.Common.Contracts;
using iikoTransport.ServiceClient;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public static class HttpHelper
    {
        public static MethodCallSettings AddAuth(this MethodCallSettings callSettings, RabbitMqCredentials credentials, Guid correlationId)
        {
            // Takes the app id and password from the RabbitMQ credentials, so null credentials
            // fail here.
            return callSettings.AddAuth(credentials.AppId, credentials.Password, correlationId);
        }

        public static MethodCallSettings AddAuth(this MethodCallSettings callSettings, string appId, string password, Guid correlationId)
        {
            callSettings.Headers.SetAppType(ExternalSystemType.FrontPlugin.ToString());
            callSettings.Headers.SetAppId(appId);
            callSettings.Headers.SetPassword(password);
            callSettings.Headers.SetCorrelationId(correlationId.ToString());

            // Returns the same instance, modified, so calls can be chained.
            return callSettings;
        }
    }
}
