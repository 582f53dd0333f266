/*
 * Base error payload of code, message, description and optional extra data and reason, stamped
 * with the current UTC time as a Unix timestamp when it is constructed.
 */
using System;
using iikoTransport.Utils;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public class ErrorInfo
    {
        public ErrorCode Code { get; }

        public string Message { get; }

        public string Description { get; }

        /// <summary>
        /// The factories put a missing entity's id or a validation exception's extra data here.
        /// </summary>
        public object AdditionalData { get; }

        public long Timestamp { get; }

        public string ErrorReason { get; }

        public ErrorInfo(ErrorCode code, string message, string description, object additionalData = null, string errorReason = null)
        {
            Code = code;
            Message = message;
            Description = description;
            AdditionalData = additionalData;
            Timestamp = DateTime.UtcNow.ToUnixTime();
            ErrorReason = errorReason;
        }
    }
}
