using System;
using iikoTransport.CommandsService.Contracts.Front;

namespace Brarovo.Front.Api.Transport.TerminalGroupData
{
    public class LogsCollectData
    {
        public LogsCollectData(TerminalLog[] terminalGroups, string[]? filesInDirectory = null)
        {
            TerminalGroups = terminalGroups ?? throw new ArgumentNullException(nameof(terminalGroups));
            FilesInDirectory = filesInDirectory;
        }

        public LogsCollectData(TerminalLog terminalLog, string[]? filesInDirectory = null) :
            this(new []{ terminalLog }, filesInDirectory)
        {
        }

        public TerminalLog[] TerminalGroups { get; }
        public string[]? FilesInDirectory { get; }
    }
}
