// Stand-in for the cloud transport service's contracts: employees, personal sessions and courier rides (EmployeesService).
using System;

namespace iikoTransport.EmployeesService.Contracts.Front
{
    public record TerminalGroup(Guid Id, string Name);

    public record Employee(Guid Id, string Name);
}

namespace iikoTransport.EmployeesService.Contracts.Front.FromFront
{
    public class EmployeeSessionUpdateRequest
    {
        public EmployeeSessionUpdateRequest(TerminalGroup terminalGroup, Employee employee, bool isCurrentlyInSession, long updateTime, Guid? roleId)
        {
            TerminalGroup = terminalGroup;
            Employee = employee;
            IsCurrentlyInSession = isCurrentlyInSession;
            UpdateTime = updateTime;
            RoleId = roleId;
        }

        public TerminalGroup TerminalGroup { get; set; }
        public Employee Employee { get; set; }
        public bool IsCurrentlyInSession { get; set; }
        public long UpdateTime { get; set; }
        public Guid? RoleId { get; set; }
    }

    public record UpdateRideDto(Guid Id, string EcsId, Guid[] DeliveryIds, Guid[] OrderIds, int[] OrderNumbers, bool IsDeleted, long Revision,
        DateTime CompleteBefore);

    public record SaveRidesRequest(UpdateRideDto[] Rides, long Revision);
}

namespace iikoTransport.EmployeesService.Contracts.Front.ToFront
{
    public class OpenPersonalSessionRequest
    {
        public Guid EmployeeId { get; set; }
        public Guid? RoleId { get; set; }
    }

    public class ClosePersonalSessionRequest
    {
        public Guid EmployeeId { get; set; }
    }

    public enum RideStatus
    {
        ReadyToInvitingCourier,
        ProposingCourier,
        NoAvailableCouriers,
        CourierNotAssigned,
        RefusedByInvitedCourier,
        RefusedByAllInvitedCouriers,
        ReadyToPublishing,
        PublishingCanceled,
        PublishedToExternalProvider,
        AssignedToExternalCourier,
        ClosedManually,
        ClosedAutomatically,
        CancelledByClient,
        CancelledByStore,
        CancelledByCourier,
        CancelledByService,
        CancelledByOtherReason,
        CancelledBecauseOutdated,
        CreatedCourierArrivesOnTime,
        CreatedCourierNotCome,
        CourierHeadingToRestaurant,
        CourierArrivedToRestaurant,
        CourierPickedUpDelivery,
        CourierDeliveringToClient,
        CourierArrivedToClient,
        CourierDeliveredToClient,
        Lost,
        WaitingForAutoConfirm,
        AutoConfirmTimeoutExpired,
        CancelledBeforeAutoConfirm,
        ChangedByOperator,
        OrderLost
    }

    public class DriverInfo
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public string CarModel { get; set; }
        public string CarNumber { get; set; }
    }

    public class RideChange
    {
        public Guid Id { get; set; }
        public string ExternalId { get; set; }
        public RideStatus? Status { get; set; }
        public string StatusDetails { get; set; }
        public Guid[] OrderIds { get; set; }
        public DriverInfo DriverInfo { get; set; }
    }

    public class UpdateRidesRequest
    {
        public RideChange[] Changes { get; set; }
        public string LogInfo { get; set; }
    }
}
