/*
 * Rx helpers that thin out event streams. DelayAndGetLast batches entity-change events per time
 * window and keeps the last event for each entity id. ThrottleFirst wraps a source in
 * ThrottleFirstObservable on the default scheduler.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Brarovo.Framework.Common.Helpers;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Задерживает обработку событий на один интервал и возвращает только последнее событие для каждой 
        /// сущности за этот интервал
        /// </summary>
        public static IObservable<Data.Common.EntityChangedEventArgs<T>> DelayAndGetLast<T>(this IObservable<Data.Common.EntityChangedEventArgs<T>> source,
            TimeSpan interval)
            where T : class, Data.Common.IEntity
        {
            // Buffer emits one list per interval, and an empty list yields nothing. Grouping keeps
            // groups in order of first appearance, so a window of [A1, B1, A2] emits A2 and then
            // B1. Each event is held back for up to one interval.
            return
                source.Buffer(interval)
                      .SelectMany(
                          buf => from entityEvent in buf
                                group entityEvent by entityEvent.Entity.Id into g
                                select g.Last());
        }

        public static IObservable<T> ThrottleFirst<T>(this IObservable<T> source,
            TimeSpan dueTime)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // Unlike DelayAndGetLast, this method rejects a null source.
            return new ThrottleFirstObservable<T>(source, dueTime, DefaultScheduler.Instance);
        }
    }
}
