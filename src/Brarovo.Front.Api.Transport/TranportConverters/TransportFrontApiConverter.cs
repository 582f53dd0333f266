using System;
using iikoTransport.OrdersService.Contracts.Front.Common;
using Brarovo.Front.Api.Data.Organization;

namespace Brarovo.Front.Api.Transport.TranportConverters
{
    /// <summary>
    /// Набор методов расширения для преобразования трансортных объектов в объекты Front API и обратно
    /// </summary>
    public static class TransportFrontApiConverter
    {
        /// <summary>
        /// Cast from Transport <see cref="OrderServiceType"/> to Front <see cref="OrderServiceTypes"/>.
        /// </summary>
        public static OrderServiceTypes ConvertToFrontContract(this OrderServiceType orderServiceType)
        {
            // Only these three values are mapped. Any other value, including one added to the
            // transport enum later, throws NotSupportedException rather than falling back to
            // Common.
            switch (orderServiceType)
            {
                case OrderServiceType.Common:
                    return OrderServiceTypes.Common;
                case OrderServiceType.DeliveryByCourier:
                    return OrderServiceTypes.DeliveryByCourier;
                case OrderServiceType.DeliveryByClient:
                    return OrderServiceTypes.DeliveryByClient;
                default:
                    throw new NotSupportedException(string.Format(
                        "Transport OrderServiceType \"{0}\" is not supported in Front.",
                        orderServiceType));
            }
        }
    }
}
