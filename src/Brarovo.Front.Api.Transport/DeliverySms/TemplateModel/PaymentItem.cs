/*
 * Describes one payment in an order: its sum, payment type, status, and flags for preliminary,
 * external, externally processed and prepaid payments. The full constructor requires the payment
 * type; the parameterless one leaves it null and the status at New.
 */
using System;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class PaymentItem
    {
        private readonly Guid id;
        /// <summary>
        /// Stored as given, with no sign or range check.
        /// </summary>
        private readonly decimal sum;
        private readonly PaymentType type;
        private readonly PaymentStatus status;
        /// <summary>
        /// The four flags are independent inputs, and the constructor rejects no combination; for
        /// example, IsProcessedExternally can be true while IsExternal is false.
        /// </summary>
        private readonly bool isPreliminary;
        private readonly bool isExternal;
        private readonly bool isProcessedExternally;
        private readonly bool isPrepay;

        public PaymentItem()
        {
        }

        public PaymentItem(Guid id,
                           decimal sum,
                           PaymentType type,
                           PaymentStatus status,
                           bool isPreliminary,
                           bool isExternal,
                           bool isProcessedExternally,
                           bool isPrepay)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            this.id = id;
            this.sum = sum;
            this.type = type;
            this.status = status;
            this.isPreliminary = isPreliminary;
            this.isExternal = isExternal;
            this.isProcessedExternally = isProcessedExternally;
            this.isPrepay = isPrepay;
        }

        public Guid Id
        {
            get { return id; }
        }

        public decimal Sum
        {
            get { return sum; }
        }

        public PaymentType Type
        {
            get { return type; }
        }

        public PaymentStatus Status
        {
            get { return status; }
        }

        public bool IsPreliminary
        {
            get { return isPreliminary; }
        }

        public bool IsExternal
        {
            get { return isExternal; }
        }

        public bool IsProcessedExternally
        {
            get { return isProcessedExternally; }
        }

        public bool IsPrepay
        {
            get { return isPrepay; }
        }

        /// <summary>
        /// Nested as PaymentItem.PaymentStatus, with implicit values 0 to 3 in the listed order and
        /// New as the default.
        /// </summary>
        public enum PaymentStatus
        {
            New,
            Processed,
            Storned,
            Cancelled
        }
    }
}
