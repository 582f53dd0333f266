/*
 * Works out whether a message has outlived its expiration window, returning the remaining lifetime
 * when it has not and logging warnings when it has.
 */
using System;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    public static class MessageHelper
    {
        public static (bool isExpired, int? timeToLive) GetExpiration(this Message message)
        {
            // A message without an expiration never expires and has no time to live.
            if (!message.Expiration.HasValue)
                return (false, null);

            // Expiration is read as milliseconds from creation: for example, 60000 with creation
            // 45 s ago leaves 15000, giving (false, 15000).
            var remaining = message.Expiration.Value - DateTime.UtcNow.Subtract(message.CreatedAtDateTime).TotalMilliseconds;
            // A remainder of exactly zero counts as expired, and the cast drops any fraction of a
            // millisecond.
            if (remaining > 0d)
                return (false, (int)remaining);

            PluginContextEx.Log.Warn($"Message was created at utc: [{message.CreatedAtDateTime:G}], " +
                $"current utc time: [{DateTime.UtcNow:G}], " +
                $"expiration time: [{PluginContextEx.Config.SmsTimeToLive:m\\:ss} minutes].");
            PluginContextEx.Log.Warn($"Message [{message}] was expired.");
            return (true, null);
        }
    }
}
