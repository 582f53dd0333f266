// Stand-in for the cloud transport service's contracts: handshake, exchange options, queues and HTTP updates (TransportService).
using System;
using System.Collections.Generic;
using iikoTransport.Common.Contracts;
using iikoTransport.TransportService.Contracts.SyncSystem;

namespace iikoTransport.TransportService.Contracts
{
    public enum FrontQueue
    {
        Main,
        Dictionary,
        Takeaway,
        BookingInOut
    }

    [Flags]
    public enum FrontExchangeOptions
    {
        None = 0,
        EnableUseHttp = 1,
        SkipAuthentication = 2,
        SendEntitiesOverHttp = 4,
        SkipExternalOrders = 8,
        SendIncomeMessagesCounters = 16,
        ReceiveIncomingMessages = 32,
        UseRandomSequentialProcessing = 64,
        UseMultipleQueues = 128
    }

    // Normal is the plug-in status level the logger treats as Info.
    public enum LogLevel
    {
        Off,
        Critical,
        Warning,
        Info,
        Debug,
        Normal = Info
    }

    public record HandshakeRequest(ExternalSystemType AppType, string Fingerprints, string Password, string Version, int TimeZone);

    public class BugReportParams
    {
        public bool Disabled { get; set; }
        public string Url { get; set; }
    }

    public class FrontUpdateParams
    {
        public string Url { get; set; }
        public int PageSize { get; set; }
        public int? SendStatusFrequency { get; set; }
    }

    public class FrontHandshakeResponse
    {
        public TimeSpan HandshakeInterval { get; set; }
        public LogLevel LogLevel { get; set; }
        public Guid? OrganizationId { get; set; }
        public string AppId { get; set; }
        public string Password { get; set; }
        public string[] RmqNodes { get; set; }
        public string QueueIn { get; set; }
        public string QueueOut { get; set; }
        public string QueueReplyPrefix { get; set; }
        public FrontExchangeOptions ExchangeOptions { get; set; }
        public string TransportServerUri { get; set; }
        public Dictionary<string, int[]> AllowedRequestModules { get; set; }
        public EventSubscription<FrontSyncEntityType>[] EventSubscriptions { get; set; }
        public TimeSpan? ReportAliveInterval { get; set; }
        public FrontUpdateParams UpdateParams { get; set; }
        public BugReportParams BugReportParams { get; set; }
        public bool FixFrontExchange { get; set; }
        public long? SentMessagesCounter { get; set; }
    }

    public record GetFrontUpdatesRequest(int PageSize, long? Revision);

    // The header of an item of the GetFrontUpdates answer; its "data" holds the message.
    public class ExternalSystemQueueItemHeader
    {
        public Guid CorrelationId { get; set; }
        public string Route { get; set; }
        public int? Timeout { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public long? Revision { get; set; }
    }
}

namespace iikoTransport.TransportService.Contracts.Front
{
    public record TerminalGroup(Guid Id, string Name);

    public record ReportTerminalGroupAliveRequest(TerminalGroup TerminalGroup);

    public record TerminalGroupEmergencyMode(bool SendOverHttp);

    public enum FrontCheckUpdatesErrorType
    {
        None,
        StatusCode5xx,
        TimeOut,
        Section,
        Other
    }

    public record FrontCheckUpdatesError(Dictionary<FrontCheckUpdatesErrorType, int> Counters, string PluginVersion);

    public static class FrontUpdateParamsExtensions
    {
        public const int DefaultPageSize = 100;

        // The handshake sends 0 when the service leaves the page size to the front.
        public static int DecodePageSize(this int pageSize) => pageSize > 0 ? pageSize : DefaultPageSize;
    }
}

namespace iikoTransport.TransportService.Contracts.SyncSystem
{
    // The names the callers use for the same entity share one value.
    public enum FrontSyncEntityType
    {
        DeliveryOrder,
        Ride,
        KitchenOrder,
        DeliveryOrders = DeliveryOrder,
        DeliveryOrderTransportRide = Ride
    }

    public class EventSubscription<T>
    {
        public T EventEntityType { get; set; }
        public TimeSpan EventSendInterval { get; set; }
    }
}
