// Stand-in for the Front API contract: delivery, clients, addresses, reserves and rides.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Editors.Stubs;

namespace Brarovo.Front.Api.Data.Brd
{
    public interface IClient : IVersionedEntity, IClientStub
    {
        string Name { get; }
        string Surname { get; }
        string Nick { get; }
        string Comment { get; }
        string CardNumber { get; }
        Gender Gender { get; }
        DateTime? BirthDate { get; }
        bool InBlacklist { get; }
        string BlacklistReason { get; }
        bool ReceivesOrderStatusNotifications { get; }
        IReadOnlyList<IPhone> Phones { get; }
        IReadOnlyList<IEmail> Emails { get; }
        IReadOnlyList<IAddress> Addresses { get; }
        int? MainAddressIndex { get; }
        DateTime DateCreated { get; }
    }

    public interface IPhone
    {
        string Value { get; }
        bool IsMain { get; }
    }

    public interface IEmail
    {
        string Value { get; }
        string Comment { get; }
    }

    public interface IAddress
    {
        IStreet Street { get; }
        IRegion Region { get; }
        string Index { get; }
        string House { get; }
        string Building { get; }
        string Flat { get; }
        string Entrance { get; }
        string Floor { get; }
        string Doorphone { get; }
        string ExternalCartographyId { get; }
        string AdditionalInfo { get; }
        string Line1 { get; }
        string Line2 { get; }
    }

    public interface IStreet : IEntity
    {
        string Name { get; }
        ICity City { get; }
    }

    public interface ICity : IEntity
    {
        string Name { get; }
    }

    public interface IRegion : IEntity
    {
        string Name { get; }
    }

    public sealed class AddressDto
    {
        public Guid StreetId { get; set; }
        public Guid RegionId { get; set; }
        public string Index { get; set; }
        public string House { get; set; }
        public string Building { get; set; }
        public string Flat { get; set; }
        public string Entrance { get; set; }
        public string Floor { get; set; }
        public string Doorphone { get; set; }
        public string ExternalCartographyId { get; set; }
        public string AdditionalInfo { get; set; }
        public string Line1 { get; set; }
    }

    public sealed class PhoneDto
    {
        public string PhoneValue { get; set; }
        public bool IsMain { get; set; }
    }

    public sealed class EmailDto
    {
        public string EmailValue { get; set; }
        public string Comment { get; set; }
        public bool IsMain { get; set; }
    }

    public interface IReserve : IVersionedEntity, IReserveStub
    {
        Guid ExternalId { get; }
        ReserveStatus Status { get; }
        bool IsBanquet { get; }
        IClient Client { get; }
        IOrder Order { get; }
        IReadOnlyList<ITable> Tables { get; }
        int GuestsCount { get; }
        string Comment { get; }
        DateTime EstimatedStartTime { get; }
        DateTime GuestsComingTime { get; }
        TimeSpan Duration { get; }
        bool ShouldRemind { get; }
        ReserveCancelReason? CancelReason { get; }
        string ActivityType { get; }
    }

    public interface IDeliveryCancelCause : IEntity
    {
        string Name { get; }
    }

    public interface IMarketingSource : IEntity
    {
        string Name { get; }
    }

    public interface IDeliverySettings
    {
        DeliveryPaymentTimeOption DeliveryPaymentTimeOption { get; }
        DeliverySmsNotificationTemplates SmsNotificationTemplates { get; }
        bool BeepOnDeliveriesUpdate { get; }
    }

    public sealed class DeliverySmsNotificationTemplates
    {
        public string SumChange { get; set; }
        public string ChangeToUnconfirmedStatus { get; set; }
        public string ChangeToNewStatus { get; set; }
        public string ChangeToWaitingStatus { get; set; }
        public string ChangeToCookingStartedStatus { get; set; }
        public string ChangeToCookingCompletedStatus { get; set; }
        public string ChangeToOnWayStatus { get; set; }
        public string ChangeToDeliveredStatus { get; set; }
        public string ChangeToClosedStatus { get; set; }
        public string ChangeToCancelledStatus { get; set; }
    }

    public interface IDeliveryTerminalWorkload
    {
        IReadOnlyList<ICourierWorkload> CourierWorkload { get; }
    }

    public interface ICourierWorkload
    {
        IUser Courier { get; }
    }

    public sealed class Ride : IVersionedEntity
    {
        public Ride(Guid id, int revision, Guid orderId, string ecsId, string externalId, RideStatus status, string statusDetails)
        {
            Id = id;
            Revision = revision;
            OrderId = orderId;
            EcsId = ecsId;
            ExternalId = externalId;
            Status = status;
            StatusDetails = statusDetails;
        }

        public Guid Id { get; }
        public int Revision { get; }
        public Guid OrderId { get; }
        public string EcsId { get; }
        public string ExternalId { get; }
        public RideStatus Status { get; }
        public string StatusDetails { get; }
    }

    public enum DeliveryStatus
    {
        Unconfirmed, NotConfirmed, Confirmed, New, NoCourier, AssignedToOperator, AssignedToCourier, Waiting,
        ReadyForCooking, Cooking, CookingStarted, CookingCompleted, ReadyForDelivery, ReadyForDispatch,
        ReadyForCourier, ReadyForSending, Bill, NotSent, SendingNotCompleted, NotConfirmedSent, OnWay,
        Arrived, Delivered, Closed, Cancelled, Transferred, Deleted
    }

    public enum Gender
    {
        NotSpecified,
        Male,
        Female,
        Unspecified = NotSpecified,
        Any = NotSpecified
    }

    public enum DeliveryPaymentTimeOption
    {
        PaidBeforeDelivery,
        OnPrepare,
        OnSending
    }

    public enum DeliverySmsSendingEventType
    {
        Unprocessed,
        ConfirmedOnServer,
        ConfirmedOnFront,
        CookingOnFront,
        CookingCompletedOnFront,
        OnWayOnFront,
        DeliveredOnFront,
        ClosedOnFront,
        DeletedOnFront,
        ChangeToUnconfirmedStatus = Unprocessed,
        ChangeToNewStatus = ConfirmedOnServer,
        ChangeToWaitingStatus = ConfirmedOnFront,
        ChangeToCookingStartedStatus = CookingOnFront,
        CookingStartedStatus = CookingOnFront,
        ChangeToCookingCompletedStatus = CookingCompletedOnFront,
        CookingCompletedStatus = CookingCompletedOnFront,
        ChangeToOnWayStatus = OnWayOnFront,
        TransportOnWayStatus = OnWayOnFront,
        ChangeToDeliveredStatus = DeliveredOnFront,
        DeliveredStatus = DeliveredOnFront,
        ChangeToClosedStatus = ClosedOnFront,
        ChangeToCancelledStatus = DeletedOnFront
    }

    public enum ReserveStatus
    {
        New,
        Started,
        Closed
    }

    public enum ReserveCancelReason
    {
        Unknown,
        Other,
        ClientRefused,
        ClientNotAppeared,
        NotCome
    }

    public enum RideStatus
    {
        ReadyToInvitingCourier, ProposingCourier, NoAvailableCouriers, CourierNotAssigned,
        RefusedByInvitedCourier, RefusedByAllInvitedCouriers, ReadyToPublishing, PublishingCanceled,
        PublishedToExternalProvider, AssignedToExternalCourier, CreatedCourierArrivesOnTime,
        CreatedCourierNotCome, CourierHeadingToRestaurant, CourierArrivedToRestaurant,
        CourierPickedUpDelivery, CourierDeliveringToClient, CourierArrivedToClient, CourierDeliveredToClient,
        WaitingForAutoConfirm, AutoConfirmTimeoutExpired, CancelledBeforeAutoConfirm, ChangedByOperator,
        ClosedManually, ClosedAutomatically, CancelledByClient, CancelledByStore, CancelledByCourier,
        CancelledByOtherReason, CancelledBecauseOutdated, OrderLost
    }
}
