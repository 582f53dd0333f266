/*
 * Reports that a named transport message type is not supported for a given queue, quoting both
 * names in its message.
 */
using System;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public class NotSupportedTransportMessageException : NotSupportedException
    {
        public NotSupportedTransportMessageException(string queue, string name)
            : base($"\"{name}\" type of TransportMessage is not supported for queue \"{queue}\".")
        {
        }
    }
}
