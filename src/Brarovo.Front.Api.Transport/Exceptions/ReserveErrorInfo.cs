/*
 * Reservation counterpart of the order error payloads. ReserveErrorInfo carries the reserve id and
 * the terminal group. ReserveErrorInfoFactory builds it from an internal exception, a validation
 * exception or a not-found exception, reading the terminal group from PluginContextEx.Config on
 * each call. The not-found description comes from OrderErrorInfoFactory, so orders and reserves
 * share the same localized texts and the same failure for unmapped codes.
 */
using System;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public sealed class ReserveErrorInfo : ErrorInfo
    {
        public Guid ReserveId { get; }

        public ITerminalsGroup TerminalGroup { get; }

        public ReserveErrorInfo(Guid reserveId, ITerminalsGroup terminalGroup, ErrorCode code, string message,
            string description,
            object additionalData = null, string errorReason = null) :
            base(code, message, description, additionalData, errorReason)
        {
            ReserveId = reserveId;
            TerminalGroup = terminalGroup;
        }
    }

    public static class ReserveErrorInfoFactory
    {
        public static ReserveErrorInfo CreateInternalServerError(Exception e, Guid reserveId)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // Same layout as the order variant: the full e.ToString() as Message, e.Message as
            // Description, and the exception's Reason property, if it has one, as errorReason.
            return new ReserveErrorInfo(reserveId, terminalGroup, ErrorCode.InternalServerError, e.ToString(), e.Message, errorReason: e.GetExceptionReason());
        }

        public static ReserveErrorInfo Create(OrderValidationException e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // The reserve id is the exception's RequestId.
            return new ReserveErrorInfo(e.RequestId, terminalGroup, e.ErrorCode, e.Message, e.Description, e.AdditionalData);
        }

        public static ReserveErrorInfo Create(EntityNotFoundException e, Guid reserveId)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            ErrorCode errorCode = e.Code;
            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // Throws from the description lookup when the code is not one of its eight mapped
            // codes; the missing entity id goes into AdditionalData.
            return new ReserveErrorInfo(reserveId, terminalGroup, errorCode, e.Message, OrderErrorInfoFactory.GetReducedEntityNotFoundDescription(errorCode), e.Id);
        }
    }
}
