// Stand-in for the cloud transport service's contracts: command statuses and log collection (CommandsService).
using System;
using System.Collections.Generic;
using iikoTransport.Common.Contracts;
using Newtonsoft.Json;

namespace iikoTransport.CommandsService.Contracts.Front
{
    [JsonConverter(typeof(SubtypeConverter))]
    public abstract class CommandStatus
    {
        public string Type => GetType().Name;
    }

    public class SuccessCommandStatus : CommandStatus
    {
    }

    public class ErrorCommandStatus : CommandStatus
    {
        public ErrorCommandStatus(string exceptionType, Exception exception, string reason)
        {
            ExceptionType = exceptionType;
            Message = exception?.Message;
            Reason = reason;
        }

        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string Reason { get; set; }
    }

    public record ChangeCommandStatusRequest(Guid CorrelationId, CommandStatus Status);

    public class UploadingParameters
    {
        public string UploadingAddress { get; set; }
        public string HttpMethod { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        public TimeSpan OperationTimeout { get; set; }
    }

    public enum LogsCollectType
    {
        CollectAllLogsByTroubleShooter,
        CollectLogsByPlugin,
        CollectAllFilesByPlugin
    }

    public class CollectTerminalGroupFullLogsRequest
    {
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public Guid[] DataCollectorsId { get; set; }
        public LogsCollectType LogsCollectionType { get; set; }
        public string[] CollectPatterns { get; set; }
        public UploadingParameters UploadingParameters { get; set; }
    }

    public class TerminalLog
    {
        public TerminalLog(string terminalName, string location)
        {
            TerminalName = terminalName;
            Location = location;
        }

        public string TerminalName { get; set; }
        public string Location { get; set; }
    }

    public class CollectedTerminalGroupFullLogsResponse
    {
        public CollectedTerminalGroupFullLogsResponse(Guid terminalGroupId, string terminalGroupName, TerminalLog[] logs, string[] filesInDirectory)
        {
            TerminalGroupId = terminalGroupId;
            TerminalGroupName = terminalGroupName;
            Logs = logs;
            FilesInDirectory = filesInDirectory;
        }

        public Guid TerminalGroupId { get; set; }
        public string TerminalGroupName { get; set; }
        public TerminalLog[] Logs { get; set; }
        public string[] FilesInDirectory { get; set; }
    }
}
