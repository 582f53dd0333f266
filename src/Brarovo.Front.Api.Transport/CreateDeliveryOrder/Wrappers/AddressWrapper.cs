/*
 * Immutable address handed to the Front API: all values are set once in the constructor, where
 * only street and house are required. IsValid tells whether the address is usable, meaning it has
 * a real street or a free-text line.
 */
using System;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Brd;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers {

    /// <summary>
    /// Обертка для объекта Address, с целью получить возможность расширить его конструкторами и методами,
    /// которые хороводят недоработки Front API.
    /// </summary>
    public sealed class AddressWrapper {
        [NotNull]
        public IStreet Street { get; }

        [NotNull]
        public string House { get; }
        
        public string Building { get; }
        
        public string Flat { get; }
        
        public string Entrance { get; }
        
        public string Floor { get; }
        
        public string Doorphone { get; }

        /// <summary>
        /// Index приходит с транспорта, но пока не оформляется. Это почтовый код.
        /// </summary>
        public string Index { get; }
        
        public string ExternalCartographyId { get; }
        
        public string AdditionalInfo { get; }
        
        public IRegion Region { get; }
        
        public double? Latitude { get; }
        
        public double? Longitude { get; }
        
        public string Line1 { get; }
        
        /// <summary>
        /// Throws ArgumentNullException for a null street or house; every other value, coordinates
        /// included, may be null.
        /// </summary>
        public AddressWrapper(
            [NotNull] IStreet street,
            [NotNull] string house,
            string building,
            string flat,
            string entrance,
            string floor,
            string doorphone,
            string index,
            string externalCartographyId,
            string additionalInfo,
            IRegion region, 
            double? latitude,
            double? longitude,
            string line1) {

            Street = street ?? throw new ArgumentNullException(nameof(street));
            House = house ?? throw new ArgumentNullException(nameof(house));
            Building = building;
            Flat = flat;
            Entrance = entrance;
            Floor = floor;
            Doorphone = doorphone;
            Index = index;
            ExternalCartographyId = externalCartographyId;
            AdditionalInfo = additionalInfo;
            Region = region;
            Latitude = latitude;
            Longitude = longitude;
            Line1 = line1;
        }

        /// <summary>
        /// Street is compared with the placeholder through Equals. Example: the coordinates-only
        /// result of AddressConverter has the empty street and no Line1, so it is invalid. A
        /// structured address whose street was not found stays valid when its Line1 has text.
        /// </summary>
        public bool IsValid() {

            return !Street.Equals(StreetSearcher.EmptyStreet.Value) || !string.IsNullOrWhiteSpace(Line1);
        }
    }
}
