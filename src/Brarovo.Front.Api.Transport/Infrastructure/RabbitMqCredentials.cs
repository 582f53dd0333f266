/*
 * Immutable RabbitMQ connection details taken from a handshake: app id, password, node list, and
 * the in, out and reply-prefix queue names.
 */
using System;

namespace Brarovo.Front.Api.Transport.Infrastructure
{
    public class RabbitMqCredentials
    {
        /// <summary>
        /// Every argument is required, and a null throws ArgumentNullException. Empty strings and
        /// an empty node array still pass.
        /// </summary>
        public RabbitMqCredentials(string appId, string password, string[] rmqNodes, string queueIn, string queueOut,
                                   string queueReplyPrefix)
        {
            AppId = appId ?? throw new ArgumentNullException(nameof(appId));
            Password = password ?? throw new ArgumentNullException(nameof(password));
            RmqNodes = rmqNodes ?? throw new ArgumentNullException(nameof(rmqNodes));
            QueueIn = queueIn ?? throw new ArgumentNullException(nameof(queueIn));
            QueueOut = queueOut ?? throw new ArgumentNullException(nameof(queueOut));
            QueueReplyPrefix = queueReplyPrefix ?? throw new ArgumentNullException(nameof(queueReplyPrefix));
        }

        public string AppId { get; }
        public string Password { get; }
        /// <summary>
        /// The node array is stored as passed, so later changes the caller makes to it show through
        /// here.
        /// </summary>
        public string[] RmqNodes { get; }
        public string QueueIn { get; }
        public string QueueOut { get; }
        public string QueueReplyPrefix { get; }
    }
}
