/*
 * Builds a short one-line address text from localized format resources. Each present part is
 * formatted with its own resource pattern, and the five pieces are then joined by one overall
 * pattern.
 */
using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.Front.Api.Transport.DeliverySms.Extensions
{
    public static class AddressExtensions
    {
		public static string ReducedStringView(this IAddress address)
		{
		    if (address == null)
            {
                throw new ArgumentNullException("address");
            }

		    // An address with no street, or a street with no name, returns an empty string rather
		    // than a partial address. The city is read through the street, so Street.City must be
		    // set whenever the street has a name.
		    if (address.Street == null || string.IsNullOrEmpty(address.Street.Name))
            {
                return string.Empty;
            }

		    string cityInfo = string.Format(DeliverySmsLocalResources.ReducedAddressCityFormat, address.Street.City.Name);
		    string streetInfo = string.Format(DeliverySmsLocalResources.ReducedAddressStreetFormat, address.Street.Name);
		    string houseInfo = !string.IsNullOrEmpty(address.House) ? string.Format(DeliverySmsLocalResources.ReducedAddressHouseFormat, address.House) : string.Empty;
		    string buildingInfo = !string.IsNullOrEmpty(address.Building) ? string.Format(DeliverySmsLocalResources.ReducedAddressBuildingFormat, address.Building) : string.Empty;
		    string flatInfo = !string.IsNullOrEmpty(address.Flat) ? string.Format(DeliverySmsLocalResources.ReducedAddressFlatFormat, address.Flat) : string.Empty;
		    
            // The arguments fill slots {0} to {4} in this order: city, street, house, building,
            // flat. A missing part still takes its slot as an empty string; for example, House
            // "12" with an empty Building leaves {3} empty.
            return string.Format(DeliverySmsLocalResources.ReducedAddressStringViewFormat,
		                         cityInfo,
		                         streetInfo,
                                 houseInfo,
                                 buildingInfo,
                                 flatInfo);
		}
    }
}
