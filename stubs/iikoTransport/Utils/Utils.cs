// Stand-in for the cloud transport's utility library: JSON over Newtonsoft.Json, unix dates, front constants.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using iikoTransport.TransportService.Contracts;

namespace iikoTransport.Utils
{
    public static class JsonExtensions
    {
        public static object FromJson(this string json)
        {
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject(json);
        }

        public static T FromJson<T>(this string json)
        {
            return string.IsNullOrEmpty(json) ? default(T) : JsonConvert.DeserializeObject<T>(json);
        }

        public static string ToJson<T>(this T value)
        {
            return JsonConvert.SerializeObject(value);
        }
    }

    // Unix time in milliseconds, UTC.
    public static class DateExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixTime(this DateTime dateTime)
        {
            var utc = dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return (long)(utc - Epoch).TotalMilliseconds;
        }

        public static DateTime ToDateTime(this long unixTime)
        {
            return Epoch.AddMilliseconds(unixTime);
        }
    }

    public static class JoinExtensions
    {
        public static string JoinWithComma<T>(this IEnumerable<T> values)
        {
            return values == null ? string.Empty : string.Join(", ", values);
        }
    }

    public static class FrontConsts
    {
        // Suffixes of the outgoing queues "<QueueOut>.<suffix>" used when the exchange uses multiple queues.
        public static readonly IReadOnlyDictionary<FrontQueue, string> QueueSuffixes = new Dictionary<FrontQueue, string>
        {
            [FrontQueue.Main] = "main",
            [FrontQueue.Dictionary] = "dictionary",
            [FrontQueue.Takeaway] = "takeaway",
            [FrontQueue.BookingInOut] = "booking"
        };
    }
}
