/*
 * Resolves a transport street to a Front API street. It tries the classifier id, then the street
 * id, then the city and street-name pair, and can create the street only in the last case. The
 * first key present decides the result; a lookup that finds nothing does not fall back to the next
 * key. It also exposes the shared empty-street placeholder used where no street is known.
 */
using System;
using System.Linq;
using iikoTransport.Utils;
using iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder;
using Brarovo.Framework.Common;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder {
    /// <summary>
    /// Класс для поиска улицы в Front API по данным из транспорта.
    /// </summary>
    public sealed class StreetSearcher {
        private static readonly Guid EmptyStreetId = new Guid("F8AAF1EC-8F46-907F-9357-E4C27BAB5F78");

        /// <summary>
        /// Loaded from the directory on first access, then reused by every caller.
        /// </summary>
        public static readonly Lazy<IStreet> EmptyStreet = new Lazy<IStreet>(
            () => PluginContext.Operations.GetStreetById(EmptyStreetId));

        /// <summary>
        /// Найти улицу из справочника Front API по данным, пришедшим с Транспорта.
        /// </summary>
        /// <param name="street">Улица с Транспорта.</param>
        /// <param name="autoCreateStreet">Флаг автосоздания улицы, если улица не найдена.</param>
        /// <returns>Найденная улица из Front API или <c>Null</c>, если улица не найдена по переданным данным.</returns>
        [CanBeNull]
        public IStreet SearchOrCreate([NotNull] global::iikoTransport.OrdersService.Contracts.Front.Incoming.CreateOrder.Street street, bool autoCreateStreet) {

            if (street == null) {
                throw new ArgumentNullException(nameof(street));
            }

            // Exact match on the street's external id; returns the first hit or null.
            if (!street.ClassifierId.IsNullOrEmpty()) {
                PluginContextEx.Log.Info($"Trying to find street by classifierId.");
         
                return PluginContext.Operations.SearchStreets(street.ClassifierId, SearchType.Exact, StreetFields.ExternalId, null).FirstOrDefault();
            }

            // Reached only without a classifier id; returns null when the id is unknown.
            if (street.Id != null)
            {
                PluginContextEx.Log.Info($"Trying to find street by streetId.");
                return PluginContext.Operations.TryGetStreetById(street.Id.Value);
            }

            // Both city and name are required; if either is missing the result is null.
            if (!street.City.IsNullOrEmpty() && !street.Name.IsNullOrEmpty()) {
                PluginContextEx.Log.Info($"Trying to find street by streetCity - streetName pair.");
                
                // City names are compared ordinally ignoring case, and several cities can match;
                // the street search spans all of them.
                var streetCity = PluginContext.Operations.GetCities()
                    .Where(c => c.Name.Equals(street.City, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                PluginContextEx.Log.Info($"Found cities: {streetCity.ToJson()}");

                if (streetCity.Any()) {

                    var frontStreet = PluginContext.Operations.SearchStreets(street.Name, SearchType.Exact, StreetFields.Name, streetCity)
                        .FirstOrDefault();
                    
                    PluginContextEx.Log.Info($"Found street: {frontStreet.ToJson()}");

                    // Creation needs autoCreateStreet and happens only after a city was found. The
                    // new street gets a fresh Guid and is placed in the first matching city.
                    if (frontStreet == null && autoCreateStreet) {

                        PluginContextEx.Log.Info($"Start create street: {street.Name}");
                        var credential = PluginContext.Operations.GetCredentials();

                        frontStreet = PluginContext.Operations.CreateStreet(Guid.NewGuid(), street.Name, streetCity.First(), credential);
                        PluginContextEx.Log.Info($"Created street: {frontStreet.ToJson()}");
                    }

                    return frontStreet;
                }
            }

            // Also reached when no city matched, even if autoCreateStreet is set.
            return null;
        }
    }
}
