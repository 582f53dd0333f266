/*
 * Exception type that hands its message and inner exception straight to the base Exception.
 */
using System;

namespace Brarovo.Front.Api.Transport.MessagesQueue
{
    public class DatabaseRecreatedException : Exception
    {
        public DatabaseRecreatedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
