/*
 * Carries one delivery's data: its id and number, the order, the customer, the courier and
 * operator, contact details, the address, a set of stage timestamps, and problem and routing
 * values. Every field is readonly and filled once by the full constructor. The parameterless
 * constructor leaves them at their defaults, including a null Order, which the full constructor
 * would refuse. The nested DeliveryStatus enum gives the seven states the status field can take.
 */
using System;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class Delivery
    {
        private readonly Guid id;
        /// <summary>
        /// This is the only reference the full constructor requires; the other references may be
        /// null.
        /// </summary>
        private readonly OrderInfo order;
        /// <summary>
        /// May be null, because the constructor does not check it, so readers of Customer must
        /// allow for that.
        /// </summary>
        private readonly Customer customer;
        private readonly int number;
        /// <summary>
        /// Courier and DeliveryOperator are both User objects, and either may be null because
        /// neither is checked.
        /// </summary>
        private readonly User courier;
        private readonly User deliveryOperator;
        private readonly DeliveryStatus status;
        /// <summary>
        /// Phone and Email are plain strings, separate from the Phone and Email lists on Customer.
        /// Nothing links them or checks them against each other.
        /// </summary>
        private readonly string phone;
        private readonly string email;
        private readonly string comment;
        private readonly Address address;
        /// <summary>
        /// CreateTime and ExpectedDeliverTime are non-nullable, so they always hold a value, which
        /// is DateTime.MinValue after the parameterless constructor. The later stage times are
        /// nullable.
        /// </summary>
        private readonly DateTime createTime;
        private readonly DateTime expectedDeliverTime;
        /// <summary>
        /// The constructor does not check that the stage times that are set follow any order; for
        /// example, a CloseTime earlier than CreateTime is accepted.
        /// </summary>
        private readonly DateTime? confirmTime;
        private readonly DateTime? billTime;
        private readonly DateTime? printTime;
        private readonly DateTime? sendTime;
        private readonly DateTime? actualDeliverTime;
        private readonly DateTime? closeTime;
        /// <summary>
        /// The predicted times are kept apart from the actual ones, and each may be set while the
        /// matching actual time is still null.
        /// </summary>
        private readonly DateTime? predictedCookingCompleteTime;
        private readonly DateTime? predictedDeliveryTime;
        /// <summary>
        /// Stored as given, not computed from CreateTime or any other time held here.
        /// </summary>
        private readonly TimeSpan? duration;
        private readonly string sourceKey;
        private readonly bool hasProblem;
        private readonly string problemComment;
        /// <summary>
        /// SplitBetweenPersons and PersonsCount are taken as given, and nothing ties them together,
        /// so a split with a PersonsCount of 0 is accepted.
        /// </summary>
        private readonly bool splitBetweenPersons;
        private readonly int personsCount;
        private readonly string marketingSourceName;
        /// <summary>
        /// Nullable and unchecked, so any value, including a negative one, is accepted.
        /// </summary>
        private readonly int? indexInCourierRoute;

        public Delivery()
        {
        }

        public Delivery(Guid id,
                        OrderInfo order,
                        Customer customer,
                        int number,
                        User courier,
                        User deliveryOperator,
                        DeliveryStatus status,
                        string phone,
                        string email,
                        string comment,
                        Address address,
                        DateTime createTime,
                        DateTime expectedDeliverTime,
                        DateTime? confirmTime,
                        DateTime? billTime,
                        DateTime? printTime,
                        DateTime? sendTime,
                        DateTime? actualDeliverTime,
                        DateTime? closeTime,
                        DateTime? predictedCookingCompleteTime,
                        DateTime? predictedDeliveryTime,
                        TimeSpan? duration,
                        string sourceKey,
                        bool hasProblem,
                        string problemComment,
                        bool splitBetweenPersons,
                        int personsCount,
                        string marketingSourceName,
                        int? indexInCourierRoute)
        {
            // The guard runs before any assignment, so a null order never leaves a partly filled
            // object.
            if (order == null)
            {
                throw new ArgumentNullException("order");
            }

            this.id = id;
            this.order = order;
            this.customer = customer;
            this.number = number;
            this.courier = courier;
            this.deliveryOperator = deliveryOperator;
            this.status = status;
            this.phone = phone;
            this.email = email;
            this.comment = comment;
            this.address = address;
            this.createTime = createTime;
            this.expectedDeliverTime = expectedDeliverTime;
            this.confirmTime = confirmTime;
            this.billTime = billTime;
            this.printTime = printTime;
            this.sendTime = sendTime;
            this.actualDeliverTime = actualDeliverTime;
            this.closeTime = closeTime;
            this.predictedCookingCompleteTime = predictedCookingCompleteTime;
            this.predictedDeliveryTime = predictedDeliveryTime;
            this.duration = duration;
            this.sourceKey = sourceKey;
            this.hasProblem = hasProblem;
            this.problemComment = problemComment;
            this.splitBetweenPersons = splitBetweenPersons;
            this.personsCount = personsCount;
            this.marketingSourceName = marketingSourceName;
            this.indexInCourierRoute = indexInCourierRoute;
        }

        public Guid Id
        {
            get { return id; }
        }

        /// <summary>
        /// Non-null for any instance built by the full constructor; null only after the
        /// parameterless one.
        /// </summary>
        public OrderInfo Order
        {
            get { return order; }
        }

        public Customer Customer
        {
            get { return customer; }
        }

        public int Number
        {
            get { return number; }
        }

        public User Courier
        {
            get { return courier; }
        }

        public User DeliveryOperator
        {
            get { return deliveryOperator; }
        }

        /// <summary>
        /// After the parameterless constructor this reads Unconfirmed, the enum's first and default
        /// value.
        /// </summary>
        public DeliveryStatus Status
        {
            get { return status; }
        }

        public string Phone
        {
            get { return phone; }
        }

        public string Email
        {
            get { return email; }
        }

        public string Comment
        {
            get { return comment; }
        }

        public Address Address
        {
            get { return address; }
        }

        public DateTime CreateTime
        {
            get { return createTime; }
        }

        public DateTime ExpectedDeliverTime
        {
            get { return expectedDeliverTime; }
        }

        public DateTime? ConfirmTime
        {
            get { return confirmTime; }
        }

        public DateTime? BillTime
        {
            get { return billTime; }
        }

        public DateTime? PrintTime
        {
            get { return printTime; }
        }

        public DateTime? SendTime
        {
            get { return sendTime; }
        }

        public DateTime? ActualDeliverTime
        {
            get { return actualDeliverTime; }
        }

        public DateTime? CloseTime
        {
            get { return closeTime; }
        }

        public DateTime? PredictedCookingCompleteTime
        {
            get { return predictedCookingCompleteTime; }
        }

        public DateTime? PredictedDeliveryTime
        {
            get { return predictedDeliveryTime; }
        }

        public TimeSpan? Duration
        {
            get { return duration; }
        }

        public string SourceKey
        {
            get { return sourceKey; }
        }

        public bool HasProblem
        {
            get { return hasProblem; }
        }

        public string ProblemComment
        {
            get { return problemComment; }
        }

        public bool SplitBetweenPersons
        {
            get { return splitBetweenPersons; }
        }

        public int PersonsCount
        {
            get { return personsCount; }
        }

        public string MarketingSourceName
        {
            get { return marketingSourceName; }
        }

        public int? IndexInCourierRoute
        {
            get { return indexInCourierRoute; }
        }

        /// <summary>
        /// Because it is nested, outside code names it Delivery.DeliveryStatus. Its members take
        /// implicit values 0 to 6 in the listed order; for example, Delivered is 4. Reordering the
        /// members changes any stored or compared numbers.
        /// </summary>
        public enum DeliveryStatus
        {
            Unconfirmed,
            New,
            Waiting,
            OnWay,
            Delivered,
            Closed,
            Cancelled
        }
    }
}
