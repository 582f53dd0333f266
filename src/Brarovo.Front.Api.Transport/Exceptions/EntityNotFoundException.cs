/*
 * Exception for a failed entity lookup, carrying the missing id and an error code that the order
 * and reserve error factories turn into a localized description.
 */
using System;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public sealed class EntityNotFoundException : ApplicationException
    {
        public Guid Id { get; private set; }
        public ErrorCode Code { get; private set; }

        public EntityNotFoundException(Type targetType, Guid id, ErrorCode code)
            : base(string.Format("Entity not found: id={0}, targetType={1}.", id, targetType.Name))
        {
            Id = id;
            Code = code;
        }
    }
}
