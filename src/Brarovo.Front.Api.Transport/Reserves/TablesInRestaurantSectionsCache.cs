using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CacheItems = System.Collections.Generic.KeyValuePair<System.Guid, System.Guid>;

namespace Brarovo.Front.Api.Transport.Reserves
{
    /// <summary>
    /// Инкапсулирует логику работы с кешем о принадлежности столов секциям ресторана.
    /// </summary>
    public class TablesInRestaurantSectionsCache
    {
        /// <summary>
        /// Filled once from the sections of the host terminals group. The private constructor and
        /// the static Instance make this the only instance, built when the type is first used.
        /// </summary>
        private TablesInRestaurantSectionsCache()
        {
            var initialCacheItems = from restaurantSection in PluginContext.Operations.GetTerminalsGroupRestaurantSections(PluginContext.Operations.GetHostTerminalsGroup())
                                    from table in restaurantSection.Tables
                                    select new CacheItems(table.Id, restaurantSection.Id);
            // This ConcurrentDictionary constructor throws on duplicate keys, so a table listed in
            // two sections makes type initialization fail.
            cache = new ConcurrentDictionary<Guid, Guid>(initialCacheItems);
        }

        /// <summary>
        /// Возвращает единственный экземпляр для взаимодействия с кэшем.
        /// </summary>
        public static TablesInRestaurantSectionsCache Instance { get; } = new TablesInRestaurantSectionsCache();

        /// <summary>
        /// Добавляет/обновляет запись в кеше.
        /// </summary>
        public void AddOrUpdate(Guid tableId, Guid restaurantSectionId)
        {
            // The last written section wins; the update delegate ignores the stored value.
            cache.AddOrUpdate(tableId, restaurantSectionId, (x, y) => restaurantSectionId);
        }

        /// <summary>
        /// Удаляет запись из кеша.
        /// </summary>
        public void Remove(Guid tableId)
        {
            // Removing a table that is not cached does nothing.
            cache.TryRemove(tableId, out _);
        }

        /// <summary>
        /// Пытается вернуть RestaurantSectionId, по TableId из кеша.
        /// </summary>
        public Guid? TryGetRestaurantSectionId(Guid tableId)
        {
            // null means the table is not cached, which keeps it distinct from any Guid value.
            if(cache.TryGetValue(tableId, out var restaurantSectionId))
            {
                return restaurantSectionId;
            }

            return null;
        }

        private readonly ConcurrentDictionary<Guid, Guid> cache;
    }
}
