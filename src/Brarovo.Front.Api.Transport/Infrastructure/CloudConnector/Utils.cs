using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.Transport.Infrastructure.CloudConnector
{
    internal static class Utils
    {
        /// <summary>
        /// Checks that the plugin module may call the route: the route's own entry, else its module's entry,
        /// of the allowed request modules got on handshake must list the caller's module id; with no map nothing is allowed.
        /// </summary>
        public static bool IsRouteAllowed(IDictionary<string, int[]> allowedRequestModules, string module, string route,
            int callerPluginModuleId)
        {
            // A route entry takes precedence over the module entry even when it omits the caller.
            // A null id array denies access.
            return allowedRequestModules != null
                   && (allowedRequestModules.TryGetValue(route, out var moduleIds) || allowedRequestModules.TryGetValue(module, out moduleIds))
                   && moduleIds != null && moduleIds.Contains(callerPluginModuleId);
        }
    }
}
