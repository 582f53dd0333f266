/*
 * Holds customer data for the Front API. Values are set only by the constructor, since every
 * setter is private, and none are checked for null.
 */
using System;
using Brarovo.Front.Api.Attributes.JetBrains;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers {

    /// <summary>
    /// Обертка для объекта Customer, с целью получить возможность расширить его конструкторами и методами,
    /// которые хороводят недоработки Front API.
    /// </summary>
    public sealed class CustomerWrapper {

        /// <summary>
        /// When built by Wrap, either the transport customer id or a new Guid.
        /// </summary>
        [NotNull]
        public Guid Id { get; private set; }
        
        public string Name { get; private set; }
        
        public string Surname { get; private set; }
        
        public string Comment { get; private set; }
        
        /// <summary>
        /// Wrap fills this with the local time of wrapping, not a date from transport.
        /// </summary>
        public DateTime? DateCreated { get; private set; }

        /// <summary>
        /// Null unless the caller passes an address to Wrap.
        /// </summary>
        public AddressWrapper Address { get; private set; }
        
        public string Phone { get; private set; }

        public string Email { get; private set; }

        public DateTime? Birthdate { get; private set; }

        public bool? ReceivesNotifications { get; private set; }
        
        public Data.Brd.Gender Gender { get; private set; }

        public CustomerWrapper(
            Guid id,
            string name,
            string surname,
            string comment,
            DateTime? dateCreated,
            AddressWrapper address,
            string phone,
            string email,
            DateTime? birthdate,
            bool? receivesNotifications,
            Data.Brd.Gender gender) {

            Id = id;
            Name = name;
            Surname = surname;
            Comment = comment;
            DateCreated = dateCreated;
            Address = address;
            Phone = phone;
            Email = email;
            Birthdate = birthdate;
            ReceivesNotifications = receivesNotifications;
            Gender = gender;
        }
    }
}
