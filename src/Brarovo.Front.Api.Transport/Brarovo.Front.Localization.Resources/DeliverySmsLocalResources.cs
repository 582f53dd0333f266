/*
 * Format pieces for a short address line; each piece carries its own separators, and the five-slot
 * format joins them with nothing in between.
 */
namespace Brarovo.Front.Localization.Resources
{
    public static class DeliverySmsLocalResources
    {
        public const string ReducedAddressCityFormat = "{0}, ";
        public const string ReducedAddressStreetFormat = "{0}";
        public const string ReducedAddressHouseFormat = " {0}";
        public const string ReducedAddressBuildingFormat = ", bldg. {0}";
        public const string ReducedAddressFlatFormat = ", apt. {0}";
        public const string ReducedAddressStringViewFormat = "{0}{1}{2}{3}{4}";
    }
}
