/*
 * Fails with ArgumentNullException naming user before any host call is made; otherwise returns the
 * roles the plugin operations give for that user.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.Transport.ContextWrappers
{
    public static class UserExtensions
    {
        /// <summary>
        /// Возвращает роли пользователя.
        /// </summary>
        public static IEnumerable<IRole> GetUserRoles(this IUser user)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            return PluginContext.Operations.GetUserRoles(user);
        }
    }
}
