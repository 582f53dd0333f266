/*
 * Wraps IOperationService lookups and operations with the error behaviour the transport code
 * relies on. The Get methods turn a missing order or reserve into OrderNotFoundException.
 * GetCredentials logs a warning before letting an authentication failure propagate.
 * ExecuteContinuousOperationWithCorrectErrorHandling moves any exception raised inside a
 * continuous operation to after the operation has finished.
 */
using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Transport.Infrastructure;
using iikoTransport.OrdersService.Contracts.Front.Outcoming.Exceptions;

namespace Brarovo.Front.Api.Transport.Extensions
{
    internal static class OperationServiceExtensions
    {
        public static ICredentials GetCredentials(this IOperationService operationService)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                return operationService.GetDefaultCredentials();
            }
            catch (Api.Exceptions.AuthenticationException)
            {
                // The original AuthenticationException is rethrown after the warning.
                PluginContextEx.Log.Warn("Cannot authenticate embedded cloud user. Check replication state.");
                throw;
            }
        }

        public static IDeliveryOrder GetRequiredDeliveryOrder(this IOperationService operationService, Guid orderId)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }
            
            // A null from the lookup becomes OrderNotFoundException carrying the requested id.
            return operationService.TryGetDeliveryOrderById(orderId) ?? throw new OrderNotFoundException(orderId);
        }

        public static IOrder GetRequiredOrder(this IOperationService operationService, Guid orderId)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            // Any exception from the delivery lookup, not only a not-found one, triggers the
            // fallback to a plain order lookup. If that also returns null, OrderNotFoundException
            // is thrown and the first exception is discarded.
            try
            {
                return operationService.GetDeliveryOrderById(orderId);
            }
            catch (Exception)
            {
                return operationService.TryGetOrderById(orderId) ?? throw new OrderNotFoundException(orderId);
            }
        }

        public static IReserve GetRequiredReserve(this IOperationService operationService, Guid reserveId)
        {
            if (operationService == null)
            {
                throw new ArgumentNullException(nameof(operationService));
            }

            try
            {
                return operationService.GetReserveById(reserveId);
            }
            catch (Exception)
            {
                // Same fallback as GetRequiredOrder; a missing reserve is reported through
                // OrderNotFoundException with the reserve id.
                return operationService.TryGetReserveById(reserveId) ?? throw new OrderNotFoundException(reserveId);
            }
        }
        
        public static void ExecuteContinuousOperationWithCorrectErrorHandling(this IOperationService operationService, Action<IOperationService> action)
        {
            // The exception is captured inside the callback, so ExecuteContinuousOperation itself
            // returns normally, and it is thrown only after that call has ended.
            Exception exception = null;
            operationService.ExecuteContinuousOperation(continuousOperation =>
                {
                    try
                    {
                        action(continuousOperation);
                    }
                    catch (Exception e)
                    {
                        exception = e;
                    }
                });

            if (exception != null)
            {
                throw exception;
            }
        }
    }
}
