/*
 * LINQ to SQL row of the NotificationStatus table, keyed by delivery id, holding the order's total
 * and result sums, the SMS sending event reached and when it last changed; every non-key column is
 * mapped as non-nullable.
 */
using System;
using System.Data.Linq.Mapping;
using Brarovo.Front.Api.Data.Brd;

namespace Brarovo.Front.Api.Transport.DeliverySms
{
    [Table(Name = "NotificationStatus")]
    public sealed class NotificationStatus
    {
        [Column(IsPrimaryKey = true)]
        public Guid DeliveryId { get; set; }

        [Column(CanBeNull = false)]
        public decimal OrderTotalSum { get; set; }

        [Column(CanBeNull = false)]
        public decimal OrderResultSum { get; set; }

        /// <summary>
        /// Values come from the same enum that GetDeliverySmsSendingEventType derives from a
        /// delivery status.
        /// </summary>
        [Column(CanBeNull = false)]
        public DeliverySmsSendingEventType DeliverySmsSendingEvent { get; set; }

        [Column(CanBeNull = false)]
        public DateTime ModificationTime { get; set; }
    }
}
