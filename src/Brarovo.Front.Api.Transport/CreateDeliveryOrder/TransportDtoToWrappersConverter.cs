/*
 * Extension methods that turn a transport customer into a CustomerWrapper, mapping the transport
 * gender to the Front API gender.
 */
using System;
using System.ComponentModel;
using iikoTransport.OrdersService.Contracts.Front.Common;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;
using Gender = Brarovo.Front.Api.Data.Brd.Gender;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder {

    /// <summary>
    /// Расширения для преобразования DTO, полученных из Транспорта, в обертки для подачи в Front API.
    /// </summary>
    public static class TransportDtoToWrappersConverter {

        /// <summary>
        /// Keeps the transport id when present, otherwise makes a new Guid. The creation date is
        /// the local clock at call time, and the address defaults to null.
        /// </summary>
        [NotNull]
        public static CustomerWrapper Wrap([NotNull] this ICustomer customer, string phone, AddressWrapper address = null) {

            if (customer == null) {
                throw new ArgumentNullException(nameof(customer));
            }

            return new CustomerWrapper(
                id: customer.Id ?? Guid.NewGuid(),
                name: customer.Name,
                surname: customer.Surname,
                comment: customer.Comment,
                dateCreated: DateTime.Now,
                address: address,
                phone: phone,
                email: customer.Email,
                birthdate: customer.Birthdate,
                receivesNotifications: customer.ShouldReceiveOrderStatusNotifications,
                gender: customer.Gender.Convert());
        }


        /// <summary>
        /// Maps the three known values one to one; any other numeric value throws
        /// InvalidEnumArgumentException, so Wrap fails for it.
        /// </summary>
        private static Gender Convert(this global::iikoTransport.OrdersService.Contracts.Front.Common.Gender gender) {

            switch (gender) {
                case global::iikoTransport.OrdersService.Contracts.Front.Common.Gender.Unspecified: return Gender.Unspecified;
                case global::iikoTransport.OrdersService.Contracts.Front.Common.Gender.Male: return Gender.Male;
                case global::iikoTransport.OrdersService.Contracts.Front.Common.Gender.Female: return Gender.Female;
                default: throw new InvalidEnumArgumentException(nameof(gender), (int)gender, typeof(global::iikoTransport.OrdersService.Contracts.Front.Common.Gender));
            }
        }
    }
}
