/*
 * Matches a transport customer to an existing Front API client, first by id and then by phone plus
 * a name match, returning null when neither finds one. The name match treats names as collections
 * of words and accepts a client when all words of one side appear in the other. Ties are broken by
 * newest creation date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Framework.Common;
using Brarovo.Front.Api.Attributes.JetBrains;
using iikoTransport.OrdersService.Contracts.Front.Common;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Transport.Extensions;
using Brarovo.Front.Api.Transport.Infrastructure;

namespace Brarovo.Front.Api.Transport.CreateDeliveryOrder {

    /// <summary>
    /// Класс для поиска клиента в Front API по данным из транспорта.
    /// </summary>
    public sealed class CustomerSearcher {

        /// <summary>
        /// Найти клиента из справочника Front API по данным, пришедшим с Транспорта.
        /// </summary>
        /// <param name="customer">Клиент с Транспорта.</param>
        /// <param name="phone">Телефон клиента.</param>
        /// <returns>Найденный клиент из Front API или <c>Null</c>, если клиент не найден по переданным данным.</returns>
        [CanBeNull]
        public IClient Search([NotNull] ICustomer customer, string phone) {

            if (customer == null) {
                throw new ArgumentNullException(nameof(customer));
            }

            IClient frontCustomer;

            // An id that finds no client does not end the search; it falls through to the phone
            // lookup.
            if (customer.Id != null) {
                frontCustomer = PluginContext.Operations.TryGetClientById(customer.Id.Value);
                if (frontCustomer != null) {
                    PluginContextEx.Log.Info($"Customer found by id: {frontCustomer.Id}.");
                    return frontCustomer;
                }
            }

            // Without a phone, no name-only search is made.
            if (phone != null) {
                frontCustomer = SearchByPhoneAndName(customer, phone);
                if (frontCustomer != null) {
                    PluginContextEx.Log.Info($"Customer found by phone and name: {frontCustomer.Id}.");
                    return frontCustomer;
                }
            }

            PluginContextEx.Log.Info("Customer not found.");
            return null;
        }


        [CanBeNull]
        private static IClient SearchByPhoneAndName([NotNull] ICustomer customer, [NotNull] string phone) {

            if (customer == null) {
                throw new ArgumentNullException(nameof(customer));
            }

            if (phone == null) {
                throw new ArgumentNullException(nameof(phone));
            }

            // Name and surname words are merged into one distinct set with blanks removed.
            // Example: Name "Anna Maria" and Surname "Ivanova" give {"Anna", "Maria", "Ivanova"}.
            var names = (customer.Name ?? string.Empty).Split(' ')
                .Union((customer.Surname ?? string.Empty).Split(' '))
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToArray();

            var phones = new List<string> { phone };

            // Clients are found by phones containing the given phone, then kept only if their name
            // words match.
            var clients = PluginContext.Operations.SearchClients(phones.Join(" "), PluginContext.Operations.GetCredentials(), SearchType.Contains, ClientFields.Phones)
                .Where(c => AreNamesSetsSame(c.NameSurname().Split(' '), names))
                .ToArray();

            if (clients.Length == 0) {
                return null;
            }

            if (clients.Length == 1) {
                return clients[0];
            }

            // With several matches, the newest DateCreated wins and Id breaks ties.
            return clients
                .OrderByDescending(c => c.DateCreated)
                .ThenBy(c => c.Id)
                .First();
        }
        
        /// <summary>
        /// The intersection is distinct and case-insensitive; true when the common count equals the
        /// count of either side. Example: {"Ivan", "Petrov"} and {"ivan"} share 1, equal to the
        /// second count, so true. An empty names2 gives 0 == 0, so a customer with no name matches
        /// every client found by phone.
        /// </summary>
        private static bool AreNamesSetsSame([NotNull] ICollection<string> names1, [NotNull] ICollection<string> names2) {

            var commonCount = names1.Intersect(names2, StringComparer.CurrentCultureIgnoreCase).Count();
            return names1.Count == commonCount || names2.Count == commonCount;
        }
    }
}
