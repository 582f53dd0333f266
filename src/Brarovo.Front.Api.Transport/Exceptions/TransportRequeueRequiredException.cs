/*
 * Wraps a message in a TransportException, passing true and null as the base constructor's other
 * arguments.
 */
using iikoTransport.Common.Contracts;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public class TransportRequeueRequiredException : TransportException
    {
        public TransportRequeueRequiredException(string message) : base(message, true, null)
        {
        }
    }
}
