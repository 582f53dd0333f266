/*
 * Handles a request to open an employee's personal session. It looks up the user and the current
 * credentials, and the role when a role id is given, then opens the session and logs the result.
 * Every front call runs inside the delegate passed to the continuous-operation wrapper.
 */
using System;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure.Commands;
using iikoTransport.EmployeesService.Contracts.Front.ToFront;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Users
{
    /// <summary>
    /// Обработчик запроса открытия персональной сессии пользователя <see cref="OpenPersonalSessionRequest"/>.
    /// </summary>
    public sealed class OpenPersonalSessionProcessor : CommandProcessor<OpenPersonalSessionRequest>
    {
        public OpenPersonalSessionProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {
        }

        protected override void Process(OpenPersonalSessionRequest request, CommandContextLogger log)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (log == null)
                throw new ArgumentNullException("log");

            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(o =>
            {
                IRole role = null;

                IUser user = PluginContext.Operations.GetUserById(request.EmployeeId);

                ICredentials credential = PluginContext.Operations.GetCredentials();

                // Without a role id the role stays null, and OpenPersonalSession receives null for
                // it; whatever TryGetRoleById returns is passed on as is.
                if (request.RoleId.HasValue)
                    role = PluginContext.Operations.TryGetRoleById(request.RoleId.Value);

                bool isSuccessful = PluginContext.Operations.OpenPersonalSession(credential, role, user);

                // The result is only logged, so a false return raises no error here.
                log.Info(string.Format("Open personal session for user '{0}' returned {1}. ", user.Name, isSuccessful));
            });
        }
    }
}
