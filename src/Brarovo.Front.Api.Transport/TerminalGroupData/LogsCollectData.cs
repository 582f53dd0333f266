/*
 * Result of one log collection: a required array of terminal logs and an optional list of file
 * names; the single-log constructor wraps its argument in a one-element array.
 */
using System;
using iikoTransport.CommandsService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.TerminalGroupData
{
    public class LogsCollectData
    {
        public LogsCollectData(TerminalLog[] terminalLogs, string[]? filesInDirectory = null)
        {
            TerminalLogs = terminalLogs ?? throw new ArgumentNullException(nameof(terminalLogs));
            FilesInDirectory = filesInDirectory;
        }

        public LogsCollectData(TerminalLog terminalLog, string[]? filesInDirectory = null) :
            this(new []{ terminalLog }, filesInDirectory)
        {
        }

        public TerminalLog[] TerminalLogs { get; }
        public string[]? FilesInDirectory { get; }
    }
}
