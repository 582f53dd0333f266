/*
 * Formats a millisecond count as hours, minutes, seconds and milliseconds: 3723004 gives
 * "01h:02m:03s:004ms". Whole days are dropped because Hours ranges from 0 to 23.
 */
using System;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class TimeExtensions
    {
        public static string GetSecondsFromMilliseconds(this long milliseconds)
        {
            var time = TimeSpan.FromMilliseconds(milliseconds);
            return $"{time.Hours:D2}h:{time.Minutes:D2}m:{time.Seconds:D2}s:{time.Milliseconds:D3}ms";
        }
    }
}
