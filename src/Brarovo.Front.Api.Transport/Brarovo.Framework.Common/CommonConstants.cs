/*
 * Collects address field length limits as public constants; being const, their values are copied
 * into referencing assemblies at compile time, so changing one needs those assemblies rebuilt.
 */
namespace Brarovo.Framework.Common {
    public static class CommonConstants {
        public const int MaxAddressAdditionalInfoLength = 500;
        
        public const int AddressBuildingMaxLength = 10;
        public const int AddressFlatMaxLength = 10;
        public const int AddressEntranceMaxLength = 10;
        public const int AddressFloorMaxLength = 10;
        public const int AddressDoorphoneMaxLength = 10;
        
        public const int AddressIndexMaxLength = 255;
        public const int AddressExternalCartographyIdMaxLength = 100;
        public const int AddressLine1MaxLength = 500;
    }
}
