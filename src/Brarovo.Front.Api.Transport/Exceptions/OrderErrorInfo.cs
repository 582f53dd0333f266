/*
 * Builds error payloads for failed order requests from the exceptions the order code raises.
 * OrderErrorInfo adds the order id and the terminal group to ErrorInfo. Each OrderErrorInfo
 * factory method reads the terminal group from PluginContextEx.Config at call time. A second set
 * of methods returns FullOrderUpdateError, which has no order id or terminal group.
 * GetReducedEntityNotFoundDescription maps a not-found code to localized text and is shared with
 * ReserveErrorInfoFactory.
 */
using System;
using System.ComponentModel;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;
using Brarovo.Front.Api.Transport.UpdateOrder.FullOrderUpdate;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.Exceptions
{
    public sealed class OrderErrorInfo : ErrorInfo
    {
        public Guid OrderId { get; }

        public ITerminalsGroup TerminalGroup { get; }

        public OrderErrorInfo(Guid orderId, ITerminalsGroup terminalGroup, ErrorCode code, string message,
            string description,
            object additionalData = null, string errorReason = null) :
            base(code, message, description, additionalData, errorReason)
        {
            OrderId = orderId;
            TerminalGroup = terminalGroup;
        }
    }

    public static class OrderErrorInfoFactory
    {
        /// <summary>
        /// Message receives the full e.ToString() text, stack trace included, while Description
        /// gets only e.Message; the FullOrderUpdateError variant below puts them the other way
        /// round.
        /// </summary>
        public static OrderErrorInfo CreateInternalServerError(Exception e, Guid orderId)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // errorReason is the value of the exception's Reason property if its runtime type has
            // one, otherwise null.
            return new OrderErrorInfo(orderId, terminalGroup, ErrorCode.InternalServerError, e.ToString(), e.Message, errorReason: e.GetExceptionReason());
        }

        public static OrderErrorInfo Create(OrderValidationException e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // The order id is taken from the exception's RequestId, since this overload has no
            // order id parameter.
            return new OrderErrorInfo(e.RequestId, terminalGroup, e.ErrorCode, e.Message, e.Description, e.AdditionalData);
        }

        public static OrderErrorInfo Create(EntityNotFoundException e, Guid orderId)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var errorCode = e.Code;
            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // The description lookup throws InvalidEnumArgumentException for any code outside its
            // eight cases. The missing entity's id travels as AdditionalData.
            return new OrderErrorInfo(orderId, terminalGroup, errorCode, e.Message, GetReducedEntityNotFoundDescription(errorCode), e.Id);
        }

        public static OrderErrorInfo Create(EntityAlreadyInUseException e, Guid orderId)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            var terminalGroup = PluginContextEx.Config.TerminalGroup;
            // The code is fixed to EntityAlreadyInUse whatever the exception holds, and no
            // errorReason is set.
            return new OrderErrorInfo(orderId, terminalGroup, ErrorCode.EntityAlreadyInUse, e.ToString(), e.Message);
        }

        public static FullOrderUpdateError CreateFullOrderUpdateError(FullOrderUpdateResult updateResult)
        {
            if (updateResult == null)
            {
                throw new ArgumentNullException(nameof(updateResult));
            }

            // Only a result that carries an error code is accepted; a result without one is
            // rejected as a null argument.
            if (!updateResult.ErrorCode.HasValue)
            {
                throw new ArgumentNullException(nameof(updateResult.ErrorCode));
            }

            // Inconsistent entities pass through from the result; the other FullOrderUpdateError
            // factories leave them null.
            return new FullOrderUpdateError(updateResult.InconsistentEntities,
                updateResult.ErrorCode.Value,
                updateResult.Message, updateResult.Description);
        }

        public static FullOrderUpdateError CreateFullOrderUpdateError(OrderValidationException e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            return new FullOrderUpdateError(null, e.ErrorCode, e.Message, e.Description);
        }

        public static FullOrderUpdateError CreateFullOrderUpdateError(EntityNotFoundException e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            return new FullOrderUpdateError(null, e.Code, e.Message, GetReducedEntityNotFoundDescription(e.Code));
        }

        /// <summary>
        /// Unlike the order variant, Message is e.Message and Description is the full e.ToString().
        /// </summary>
        public static FullOrderUpdateError CreateInternalServerError(Exception e)
        {
            if (e == null)
            {
                throw new ArgumentNullException(nameof(e));
            }

            return new FullOrderUpdateError(null, ErrorCode.InternalServerError, e.Message, e.ToString(),
                errorReason: e.GetExceptionReason());
        }

        /// <summary>
        /// Only eight not-found codes have texts. Any other code throws
        /// InvalidEnumArgumentException carrying the code's integer value, so the callers fail
        /// inside the factory rather than return a payload.
        /// </summary>
        public static string GetReducedEntityNotFoundDescription(ErrorCode errorCode)
        {
            switch (errorCode)
            {
                case ErrorCode.MarketingSourceNotFound:
                    return TransportLocalResources.MarketingSourceNotFound;

                case ErrorCode.OrderTypeNotFound:
                    return TransportLocalResources.OrderTypeNotFound;

                case ErrorCode.PaymentTypeNotFound:
                    return TransportLocalResources.PaymentTypeNotFound;

                case ErrorCode.DiscountCardNotFound:
                    return TransportLocalResources.DiscountCardNotFound;

                case ErrorCode.ProductNotFound:
                    return TransportLocalResources.ProductNotFound;

                case ErrorCode.ProductSizeNotFound:
                    return TransportLocalResources.ProductSizeNotFound;

                case ErrorCode.ProductGroupNotFound:
                    return TransportLocalResources.ProductGroupNotFound;

                case ErrorCode.UserNotFound:
                    return TransportLocalResources.UserNotFound;

                default:
                    throw new InvalidEnumArgumentException(nameof(errorCode), (int)errorCode, typeof(ErrorCode));
            }
        }
    }
}
