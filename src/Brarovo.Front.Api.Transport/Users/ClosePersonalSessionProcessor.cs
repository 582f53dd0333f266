/*
 * Handles a cloud request to close an employee's personal session. Inside the host's
 * continuous-operation wrapper, it looks up the user by the request's employee id, takes the
 * current credentials, closes the session and logs the outcome. A false result from the close is
 * only logged, not thrown.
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
    /// Обработчик запроса закрытия персональной сессии пользователя <see cref="ClosePersonalSessionRequest"/>.
    /// </summary>
    public sealed class ClosePersonalSessionProcessor : CommandProcessor<ClosePersonalSessionRequest>
    {
        public ClosePersonalSessionProcessor(IMessagesQueueManager messagesQueueManager)
            : base(messagesQueueManager)
        {
        }

        protected override void Process(ClosePersonalSessionRequest request, CommandContextLogger log)
        {
            if (request == null)
                throw new ArgumentNullException("request");
            if (log == null)
                throw new ArgumentNullException("log");

            PluginContext.Operations.ExecuteContinuousOperationWithCorrectErrorHandling(o =>
            {
                IUser user = PluginContext.Operations.GetUserById(request.EmployeeId);

                ICredentials credential = PluginContext.Operations.GetCredentials();

                bool isSuccessful = PluginContext.Operations.ClosePersonalSession(credential, user);

                log.Info(string.Format("Close personal session for user '{0}' returned {1}. ", user.Name, isSuccessful));
            });
        }
    }
}
