/*
 * Finds the first element whose key repeats an earlier element's key, using a HashSet that
 * compares elements by the extracted key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Framework.Common;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class EnumerableExtensions
    {
        public static TSource FirstDuplicateOrDefault<TSource, TKey>(this IEnumerable<TSource> source,
            Func<TSource, TKey> getKey)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (getKey == null)
            {
                throw new ArgumentNullException(nameof(getKey));
            }

            var uniqueEntities = new HashSet<TSource>(EqualityComparerByKey<TSource>.Create(getKey));

            // HashSet.Add returns false for a key already seen, and FirstOrDefault stops there.
            // Keys [1, 2, 1, 3] return the third element without reading the fourth. A source with
            // no duplicate, or an empty one, gives default(TSource).
            return source.FirstOrDefault(e => !uniqueEntities.Add(e));
        }
    }
}
