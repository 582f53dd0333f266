/*
 * Validation failure for a request. It carries the request id, which the error factories use as
 * the order or reserve id, plus an error code, a description kept apart from the base message, and
 * optional extra data.
 */
using System;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public sealed class OrderValidationException : ApplicationException
    {
        public Guid RequestId { get; }

        public ErrorCode ErrorCode { get; }

        public string Description { get; }
        
        public object AdditionalData { get; }

        public OrderValidationException(Guid requestId, ErrorCode errorCode, string message, string description, object additionalData = null)
            : base(message)
        {
            RequestId = requestId;
            ErrorCode = errorCode;
            Description = description;
            AdditionalData = additionalData;
        }
    }
}
