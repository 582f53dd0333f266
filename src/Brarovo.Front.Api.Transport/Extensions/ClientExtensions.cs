/*
 * Builds a client's display name from localized format strings. The name-only format is used when
 * the surname is null, empty or whitespace, and the name-and-surname format otherwise.
 */
using System;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Localization.Resources;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class ClientExtensions
    {
        public static string NameSurname(this IClient client)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            return client.Surname.IsNullOrWhiteSpace()
                ? string.Format(TransportLocalResources.NameWithEmptySurnameFormat, client.Name)
                : string.Format(TransportLocalResources.NameSurnameFormat, client.Name, client.Surname);
        }
    }
}
