/*
 * Turns a transport delivery point into an AddressWrapper plus a flag that says some optional
 * fields were dropped. Convert picks one of three paths: coordinates only, a free-text Line1, or a
 * structured street that StreetSearcher looks up or creates. Optional fields pass through
 * CheckTrimmedAddressFieldLength, and any rejection sets the flag. The flag and a missing street
 * decide whether CreateAddressAdditionalInfo writes the raw address, built by MakeStringAddress,
 * next to the customer comment. The only state is the StreetSearcher instance, which every call
 * reuses.
 */
using System;
using System.Text;
using iikoTransport.Utils;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using Brarovo.Framework.Common;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Transport.CreateDeliveryOrder.Wrappers;
using Brarovo.Front.Api.Transport.Infrastructure;
using AddressDto = iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Address;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder {

    public sealed class AddressConverter {

        /// <summary>
        /// House value used on the paths that have no structured street, because AddressWrapper
        /// rejects a null house.
        /// </summary>
        private const string DefaultHouse = "0";

        private readonly StreetSearcher streetSearcher = new StreetSearcher();


        /// <summary>
        /// The returned wrapper always has a street, falling back to the shared empty-street
        /// placeholder. Throws when deliveryPoint is null or when it has neither an address nor
        /// coordinates.
        /// </summary>
        public AddressConvertResult Convert([NotNull] DeliveryPoint deliveryPoint, bool autoCreateStreet) {

            if (deliveryPoint == null) {
                throw new ArgumentNullException(nameof(deliveryPoint));
            }

            var addressDto = deliveryPoint.Address;
            var coordinatesDto = deliveryPoint.Coordinates;

            PluginContextEx.Log.Info($"Request address: {deliveryPoint.Address.ToJson()}");

            // Coordinates-only path: no street search is made, only the comment goes to additional
            // info because there is no raw address to write, and the problem flag is always false.
            if (addressDto == null) {

                if (coordinatesDto == null) {
                    throw new NullReferenceException("deliveryPoint.Address or deliveryPoint.Coordinates must be defined.");
                }

                var wrapper = new AddressWrapper(
                    street: StreetSearcher.EmptyStreet.Value,
                    house: DefaultHouse,
                    building: null,
                    flat: null,
                    entrance: null,
                    floor: null,
                    doorphone: null,
                    index: null,
                    externalCartographyId: null,
                    additionalInfo: CreateAddressAdditionalInfo(null, false, deliveryPoint.Comment),
                    region: null,
                    latitude: coordinatesDto.Latitude,
                    longitude: coordinatesDto.Longitude,
                    line1: null);

                return new AddressConvertResult(wrapper, false);
            }

            // Dropped fields are collected into one flag instead of failing the conversion. The
            // flag is returned to the caller and, on the structured path, forces the raw address
            // into additional info.
            var additionalFieldsConversionProblem = false;

            // Дополнительная проверка полей на соответствие длине.
            // Продолжаем конвертацию при расхождении длин полей. Эти данные пишутся опционально.
            if (!CheckTrimmedAddressFieldLength(addressDto.Flat, 10, out var flat)) {
                additionalFieldsConversionProblem = true;
            }

            if (!CheckTrimmedAddressFieldLength(addressDto.Entrance, 10, out var entrance)) {
                additionalFieldsConversionProblem = true;
            }

            if (!CheckTrimmedAddressFieldLength(addressDto.Floor, 10, out var floor)) {
                additionalFieldsConversionProblem = true;
            }

            if (!CheckTrimmedAddressFieldLength(addressDto.Doorphone, 10, out var doorphone)) {
                additionalFieldsConversionProblem = true;
            }

            if (!CheckTrimmedAddressFieldLength(addressDto.Index, 255, out var index)) {
                additionalFieldsConversionProblem = true;
            }

            if (!CheckTrimmedAddressFieldLength(deliveryPoint.ExternalCartographyId, 100, out var externalCartographyId)) {
                additionalFieldsConversionProblem = true;
            }

            // Region is looked up only when the DTO carries an id; otherwise it stays null on
            // every path.
            IRegion region = null;
            if (addressDto.RegionId != null) {
                region = PluginContext.Operations.GetRegionById(addressDto.RegionId.Value);
            }

            // A non-blank Line1 wins over street data: the street search is skipped, the empty
            // street and default house are used, and Building is not read. The raw address goes
            // into additional info only when some field was dropped.
            if (!string.IsNullOrWhiteSpace(addressDto.Line1)) {
                var line1AddressAdditionalInfo = CreateAddressAdditionalInfo(addressDto, additionalFieldsConversionProblem, deliveryPoint.Comment);

                var wrapper = new AddressWrapper(
                    street: StreetSearcher.EmptyStreet.Value,
                    house: DefaultHouse,
                    building: null,
                    flat: flat,
                    entrance: entrance,
                    floor: floor,
                    doorphone: doorphone,
                    index: index,
                    externalCartographyId: externalCartographyId,
                    additionalInfo: line1AddressAdditionalInfo,
                    region: region,
                    latitude: coordinatesDto?.Latitude,
                    longitude: coordinatesDto?.Longitude,
                    line1: addressDto.Line1);
                
                return new AddressConvertResult(wrapper, additionalFieldsConversionProblem);
            }

            // Structured path. autoCreateStreet is passed through so StreetSearcher may add the
            // street when it finds the city but not the street.
            PluginContextEx.Log.Info($"Start street search.");
            var street = streetSearcher.SearchOrCreate(addressDto.Street, autoCreateStreet);
            PluginContextEx.Log.Info($"Finish street search.");
            // House is taken as is, not trimmed or length-checked; a null House makes the
            // AddressWrapper constructor throw ArgumentNullException.
            var house = addressDto.House;
            if (!CheckTrimmedAddressFieldLength(addressDto.Building, 10, out var building)) {
                additionalFieldsConversionProblem = true;
            }

            var needFlushRawAddress = street == null || // Сырой адрес нужен, если не удалось определить улицу
                                      additionalFieldsConversionProblem; // Сырой адрес нужен, если при конвертации адреса что-то потеряли

            var additionalInfo = CreateAddressAdditionalInfo(addressDto, needFlushRawAddress, deliveryPoint.Comment);

            // When no street was resolved, the readable address is kept in Line1 instead, which
            // lets AddressWrapper.IsValid pass for it when the text is not blank.
            var line1 = street == null ? CreateLine1Address(addressDto) : null;
            
            // The returned flag reflects only dropped fields, not a missing street. A street-less
            // result is signalled by the empty street and a filled Line1.
            return new AddressConvertResult(
                new AddressWrapper(
                    street: street ?? StreetSearcher.EmptyStreet.Value,
                    house: house,
                    building: building,
                    flat: flat,
                    entrance: entrance,
                    floor: floor,
                    doorphone: doorphone,
                    index: index,
                    externalCartographyId: externalCartographyId,
                    additionalInfo: additionalInfo,
                    region: region,
                    latitude: coordinatesDto?.Latitude,
                    longitude: coordinatesDto?.Longitude,
                    line1: line1),
                additionalFieldsConversionProblem);
        }


        /// <summary>
        /// Builds "City, Street, House, Building" through MakeStringAddress and passes it through
        /// TrimWithEllipsis with a limit of 500; a null from that call becomes an empty string.
        /// </summary>
        [NotNull]
        private static string CreateLine1Address(AddressDto addressDto) {

            var sb = new StringBuilder();
            MakeStringAddress(addressDto, sb);

            return sb.ToString().TrimWithEllipsis(500) ?? string.Empty;
        }


        /// <summary>
        /// Returns the trimmed comment and, when requested, the raw address on the next line, or
        /// null when both are absent. Example: comment " Ring twice " and raw "Moscow, Lenina, 5"
        /// give "Ring twice", a newline, then "Moscow, Lenina, 5".
        /// </summary>
        private static string CreateAddressAdditionalInfo(AddressDto addressDto, bool flushRaw, string comment) {

            var sb = new StringBuilder();

            // Если используемый тип строки адреса - новый, то сырой адрес не записыввается в additionalInfo. (pixel-29644)
            if (!PluginContext.Operations.GetHostRestaurant().AddressShowTypeSettings.UseNewFormat) {
                // addressDto is null on the coordinates-only path, so no raw address can be
                // written there.
                if (flushRaw && addressDto != null) {
                    MakeStringAddress(addressDto, sb);
                }
            }

            if (!comment.IsNullOrWhiteSpace()) {
                // The comment is inserted at the front so it precedes the raw address; the newline
                // is added only when something follows it.
                var delimiter = sb.Length > 0 ? Environment.NewLine : string.Empty;
                sb.Insert(0, comment.Trim() + delimiter);
            }

            var additionalInfo = sb.ToString().TrimWithEllipsis(500) ?? string.Empty;

            // Empty text becomes null so the wrapper carries no additional info at all.
            return additionalInfo.Length > 0 ? additionalInfo : null;
        }


        /// <summary>
        /// Appends parts in a fixed order: each non-empty city and street name followed by ", ",
        /// then the house, then ", building" if present. Example: city "Moscow", name "Lenina",
        /// house "5" and building "2" give "Moscow, Lenina, 5, 2".
        /// </summary>
        private static void MakeStringAddress(AddressDto addressDto, StringBuilder sb) {

            if (addressDto.Street != null) {

                if (!addressDto.Street.City.IsNullOrEmpty()) {
                    sb.AppendFormat("{0}, ", addressDto.Street.City.TrimSafe());
                }

                if (!addressDto.Street.Name.IsNullOrEmpty()) {
                    sb.AppendFormat("{0}, ", addressDto.Street.Name.TrimSafe());
                }
            }

            // A null house is formatted as an empty string, so the output can end in "Moscow,
            // Lenina, ".
            sb.AppendFormat("{0}", addressDto.House?.Trim());

            if (!addressDto.Building.IsNullOrEmpty()) {
                sb.AppendFormat(", {0}", addressDto.Building.TrimSafe());
            }

        }


        /// <summary>
        /// Null input passes with a null result; otherwise the value is trimmed and must fit
        /// maxLength. Example with maxLength 10: "  12a  " yields "12a" and true, while an
        /// 11-character value yields null and false, so that field is dropped from the address.
        /// </summary>
        private static bool CheckTrimmedAddressFieldLength(string str, int maxLength, out string trimmed) {

            if (str == null) {
                trimmed = null;
                return true;
            }

            var s = str.Trim();
            if (s.Length <= maxLength) {
                trimmed = s;
                return true;
            }

            trimmed = null;
            return false;
        }
    }

    /// <summary>
    /// Pairs the converted address with the dropped-fields flag. The address is required, and the
    /// constructor throws on null.
    /// </summary>
    public sealed class AddressConvertResult {

        public AddressWrapper Address { get; }

        public bool AdditionalFieldsConversionProblem { get; }


        public AddressConvertResult([NotNull] AddressWrapper address, bool additionalFieldsConversionProblem) {
            Address = address ?? throw new ArgumentNullException(nameof(address));
            AdditionalFieldsConversionProblem = additionalFieldsConversionProblem;
        }
    }
}
