/*
 * Tracks open personal sessions as a map of user id to role id and uploads session changes to the
 * messages queue. The constructor subscribes to user changes, then seeds the map from delivery
 * couriers whose sessions are already open. Each change goes through OnUserChanged, which uploads
 * closings and new or changed roles. Dispose ends the subscription.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Transport.ContextWrappers;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using iikoTransport.Utils;
using Brarovo.Front.Api.Transport.MessagesQueue;

namespace Brarovo.Front.Api.Transport.Users
{
    public sealed class UserSessionNotifier : IDisposable
    {
        private readonly IDisposable resources;
        private readonly MessagesQueueManager messagesQueueManager;
        private readonly TransportLogger logger;
        /// <summary>
        /// Presence of a key marks an open session; the value may be null when no role was found.
        /// </summary>
        private readonly System.Collections.Generic.IDictionary<Guid, Guid?> openedUserIdWithRoleId = new System.Collections.Generic.Dictionary<Guid, Guid?>();
        
        public UserSessionNotifier(TimeSpan syncInterval, MessagesQueueManager messagesQueueManager, TransportLogger logger)
        {
            var sw = Stopwatch.StartNew();
            
            if (messagesQueueManager == null)
                throw new ArgumentNullException("messagesQueueManager");
            if (logger == null)
                throw new ArgumentNullException("logger");

            this.messagesQueueManager = messagesQueueManager;
            this.logger = logger;
            resources = PluginContext.Notifications.UserChanged.Subscribe(e => this.OnUserChanged(e.Entity));
            
            // Only couriers in the delivery workload are seeded, and OnUserChanged also ignores
            // users outside that workload unless they are already in the map.
            var openedUsers = PluginContext.Operations.CalculateDeliveryTerminalWorkload().CourierWorkload.Select(cw => cw.Courier).Where(c => c.IsSessionOpen);
            foreach (var user in openedUsers)
            {
                OpenSession(user);
            }
            var userIdWithRoleId = openedUserIdWithRoleId.Select(s => $"{s.Key}:{s.Value}").JoinWithComma();
            sw.Stop();
            
            PluginContextEx.Log.Info($"UserSessionNotifier initialized in {sw.ElapsedMilliseconds.GetSecondsFromMilliseconds()}: {userIdWithRoleId}");
        }

        private void OnUserChanged(IUser user)
        {
            if (user == null)
                throw new ArgumentNullException("user");

            try
            {
                PluginContextEx.Log.Info($"{user.Id} OnUserChanged 1 {openedUserIdWithRoleId.Count}");
                bool isDataExisted = openedUserIdWithRoleId.TryGetValue(user.Id, out Guid? previousRoleId);
                PluginContextEx.Log.Info($"{user.Id} OnUserChanged 2 isDataExisted: {isDataExisted}, {previousRoleId}");
                //логинятся только администраторы/курьеры, потому что они могут видеть план доставки
                if (!PluginContext.Operations.CalculateDeliveryTerminalWorkload().CourierWorkload.Any(cw => cw.Courier.Equals(user)) && !isDataExisted)
                {
                    return;
                }

                PluginContextEx.Log.Info($"{user.Id} OnUserChanged 3, {user.IsSessionOpen}");
                if (!user.IsSessionOpen && !isDataExisted)
                    return;
                PluginContextEx.Log.Info($"{user.Id} OnUserChanged 4");
                Guid? newRoleId = null;

                if (user.IsSessionOpen)
                {
                    var role = OpenSession(user);
                    newRoleId = role?.Id;
                    PluginContextEx.Log.Info($"{user.Id} OnUserChanged newRole={newRoleId},{role?.Name}");
                    // Example: a user stored with role A changes and OpenSession picks A again, so
                    // nothing is uploaded; if it picks B, the map now holds B and B is uploaded.
                    if (isDataExisted && newRoleId == previousRoleId)
                    {
                        return;
                    }
                }
                else
                {
                    // The key exists here because a closed session with no entry has already
                    // returned; the stored role id is sent with the closing upload.
                    newRoleId = openedUserIdWithRoleId[user.Id];
                    openedUserIdWithRoleId.Remove(user.Id);
                    PluginContextEx.Log.Info($"{user.Id} OnUserChanged removingRole={newRoleId}");
                }
                
                PluginContextEx.Log.Info(string.Format(
                    "User {0} ({1}) {2} personal session.",
                    user.Name, user.Id, user.IsSessionOpen ? "opened" : "closed"));

                messagesQueueManager.UploadUserSession(user, newRoleId);
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so they do not leave the subscription
                // callback.
                logger.Error("Unhandled error in UserSessionNotifier " +
                             string.Format("[userId: {0}, userName: {1}].", user.Id, user.Name), e);
            }
        }

        private IRole OpenSession(IUser user)
        {
            // The role matching the schedule is used first, then the user's first role, and null
            // if there is none.
            var role = PluginContext.Operations.GetStrictAccordanceToScheduleUserRole(user) ??
                       user.GetUserRoles().FirstOrDefault();
            openedUserIdWithRoleId[user.Id] = role?.Id;
            return role;
        }

        public void Dispose()
        {
            resources.Dispose();
        }
    }
}
