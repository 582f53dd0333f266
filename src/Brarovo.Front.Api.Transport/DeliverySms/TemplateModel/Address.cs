/*
 * Holds the parts of a delivery address for the SMS template model. Every value is set once
 * through the full constructor and then only read back through properties. The readonly fields
 * mean an instance cannot change after construction.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brarovo.Front.Api.Transport.DeliverySms.TemplateModel
{
    public sealed class Address
    {
        private readonly string addressInStringView;
        private readonly string regionName;
        private readonly string streetName;
        private readonly string cityName;
        private readonly string house;
        private readonly string building;
        private readonly string flat;
        private readonly string entrance;
        private readonly string floor;
        private readonly string doorphone;
        private readonly string additionalInfo;
        
        /// <summary>
        /// Leaves every field null, giving an empty address. Because the fields are readonly, it
        /// cannot be filled in afterwards.
        /// </summary>
        public Address()
        {
        }
        
        /// <summary>
        /// Stores each argument exactly as given, with no checks, so null or empty values pass
        /// straight through to the properties. SmsModelConverter.ConvertAddress passes null region,
        /// street and city names when those parts are missing.
        /// </summary>
        public Address(string addressInStringView, string regionName, string streetName, string cityName, string house,
            string building, string flat, string entrance, string floor, string doorphone, string additionalInfo)
        {
            this.addressInStringView = addressInStringView;
            this.regionName = regionName;
            this.streetName = streetName;
            this.cityName = cityName;
            this.house = house;
            this.building = building;
            this.flat = flat;
            this.entrance = entrance;
            this.floor = floor;
            this.doorphone = doorphone;
            this.additionalInfo = additionalInfo;
        }

        public string AddressInStringView
        {
            get { return addressInStringView; }
        }

        public string RegionName
        {
            get { return regionName; }
        }

        public string StreetName
        {
            get { return streetName; }
        }

        public string CityName
        {
            get { return cityName; }
        }

        public string House
        {
            get { return house; }
        }

        public string Building
        {
            get { return building; }
        }

        public string Flat
        {
            get { return flat; }
        }

        public string Entrance
        {
            get { return entrance; }
        }

        public string Floor
        {
            get { return floor; }
        }

        public string Doorphone
        {
            get { return doorphone; }
        }

        public string AdditionalInfo
        {
            get { return additionalInfo; }
        }
    }
}
