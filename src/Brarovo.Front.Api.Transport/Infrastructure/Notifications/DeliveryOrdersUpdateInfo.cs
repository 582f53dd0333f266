/*
 * Process-wide state for delivery order sync. One lock guards the last send time in emergency mode
 * and the two most recent revisions; the two flags are plain static properties outside that lock.
 */
using System;

namespace Brarovo.Front.Api.Transport.Infrastructure.Notifications
{
    public static class DeliveryOrdersUpdateInfo
    {
        private static object lockObj = new object();

        private static DateTime emergencyModeLastSendTime { get; set; } = DateTime.MinValue;

        public static DateTime EmergencyModeLastSendTime
        {
            get { lock (lockObj) { return emergencyModeLastSendTime; } }
            set { lock (lockObj) { emergencyModeLastSendTime = value; } }
        }

        /// <summary>
        /// Holds the previous and the latest revision; the start value (-1, 0) means no revision
        /// can match in CheckEmergencyMode before the first update.
        /// </summary>
        private static (long, long) Revisions { get; set; } = (-1, 0);

        public static bool SkipExternalOrders { get; set; } = false;
        public static bool FixFrontExchange { get; set; } = false;

        public static bool CheckEmergencyMode(long revision)
        {
            // True only when the last two recorded revisions and the given one are all equal. For
            // example, after updates 5 and 5, CheckEmergencyMode(5) is true; after updates 4 and 5
            // it is false.
            lock (lockObj) { return Revisions.Item1 == Revisions.Item2 && Revisions.Item2 == revision; }
        }

        public static void UpdateLastRevision(long revision)
        {
            // Moves the latest revision into the previous slot and stores the new one as the
            // latest.
            lock (lockObj) { Revisions = (Revisions.Item2, revision); }
        }

        public static long GetLastRevision()
        {
            lock (lockObj) { return Revisions.Item2; }
        }
    }
}
