/*
 * Shared building blocks: a key-based equality comparer used by the Except helper, a container
 * that disposes its items in reverse order, money rounding and formatting, an Rx operator that
 * passes the first value of a burst and then the latest one, and a null annotation. Each Subscribe
 * to ThrottleFirstObservable keeps its own gate, window end, pending value and timer, so separate
 * subscribers never share throttling state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reactive.Concurrency;
using System.Reactive;
using System.Reactive.Disposables;

namespace Brarovo.Framework.Common {
    public sealed class EqualityComparerByKey<T> : IEqualityComparer<T> {
        private readonly Func<T, object> getKey;

        private EqualityComparerByKey(Func<T, object> getKey) {
            this.getKey = getKey ?? throw new ArgumentNullException(nameof(getKey));
        }

        public static IEqualityComparer<T> Create<TKey>(Func<T, TKey> getKey) {
            if (getKey == null)
                throw new ArgumentNullException(nameof(getKey));
            return new EqualityComparerByKey<T>(x => getKey(x));
        }

        public bool Equals(T x, T y) {
            // The same reference, including two nulls, is equal. Exactly one null is never equal,
            // and the key selector is never called for a null item.
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return Equals(getKey(x), getKey(y));
        }

        public int GetHashCode(T obj) {
            // Null items and null keys both hash to 0, which agrees with Equals treating items
            // with equal keys as equal.
            return obj == null ? 0 : getKey(obj)?.GetHashCode() ?? 0;
        }
    }

    /// <summary>
    /// When disposed, disposes the pushed items in reverse order of pushing; any item pushed
    /// afterwards is disposed at once instead of stored.
    /// </summary>
    public sealed class StackDisposable : IDisposable {
        private readonly Stack<IDisposable> disposables = new Stack<IDisposable>();

        public bool IsDisposed { get; private set; }

        public void Push(IDisposable disposable) {
            if (disposable == null)
                throw new ArgumentNullException(nameof(disposable));
            lock (disposables) {
                if (!IsDisposed) {
                    disposables.Push(disposable);
                    return;
                }
            }
            disposable.Dispose();
        }

        public void Dispose() {
            lock (disposables) {
                if (IsDisposed)
                    return;
                // The flag is set under the lock before the stack is drained. A concurrent Push
                // then sees it and disposes its own item, and a second Dispose returns at once.
                IsDisposed = true;
            }
            while (disposables.Count > 0)
                disposables.Pop().Dispose();
        }
    }

    public static class MoneyUtils {
        /// <summary>
        /// First rounds to a whole number of minimumDenomination units, skipped when that is 0 or
        /// less, then rounds to decimalDigits, with negative values counted as 0. roundUp uses
        /// Ceiling, toward positive infinity; otherwise midpoints go away from zero. Example: 12.34
        /// with denomination 0.5 and 2 digits is 24.68 units, rounded to 25, giving 12.50.
        /// </summary>
        public static decimal MoneyRound(decimal value, int decimalDigits, decimal minimumDenomination, bool roundUp) {
            if (minimumDenomination > 0) {
                var units = value / minimumDenomination;
                units = roundUp ? Math.Ceiling(units) : Math.Round(units, MidpointRounding.AwayFromZero);
                value = units * minimumDenomination;
            }
            var scale = (decimal)Math.Pow(10, Math.Max(decimalDigits, 0));
            return roundUp
                ? Math.Ceiling(value * scale) / scale
                : Math.Round(value, Math.Max(decimalDigits, 0), MidpointRounding.AwayFromZero);
        }

        public static string MoneyToStringWithCulture(decimal value, int decimalDigits, decimal minimumDenomination,
            string currencySymbol, bool currencySymbolAfterValue) {
            // Rounds with roundUp false and formats the magnitude with the current culture's group
            // separators. The culture's negative sign goes in front of everything, symbol
            // included. Example: -1234.5 with 2 digits and "$" before the value gives "-$1,234.50"
            // under en-US; with the symbol after, "-1,234.50 $".
            var number = Math.Abs(MoneyRound(value, decimalDigits, minimumDenomination, false))
                .ToString("N" + Math.Max(decimalDigits, 0), CultureInfo.CurrentCulture);
            var formatted = string.IsNullOrEmpty(currencySymbol)
                ? number
                : currencySymbolAfterValue ? number + " " + currencySymbol : currencySymbol + number;
            return value < 0 ? CultureInfo.CurrentCulture.NumberFormat.NegativeSign + formatted : formatted;
        }
    }
}

namespace Brarovo.Framework.Common.Helpers {
    public sealed class ThrottleFirstObservable<T> : IObservable<T> {
        private readonly IObservable<T> source;
        private readonly TimeSpan dueTime;
        private readonly IScheduler scheduler;

        public ThrottleFirstObservable(IObservable<T> source, TimeSpan dueTime, IScheduler scheduler) {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            this.dueTime = dueTime;
            this.scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        }

        public IDisposable Subscribe(IObserver<T> observer) {
            if (observer == null)
                throw new ArgumentNullException(nameof(observer));
            var gate = new object();
            var windowEnd = DateTimeOffset.MinValue;
            var pending = false;
            var last = default(T);
            var timer = new SerialDisposable();
            // The first value goes at once; the last of those that came within its window goes when the window ends (or the source completes).
            void Emit(T value) {
                // Every emitted value, including a flushed trailing one, opens a new window, and
                // assigning the timer disposes the one scheduled before. Example with dueTime 1 s:
                // values at 0, 0.3 and 0.6 s send the first at once and the third at 1 s, which
                // opens a window to 2 s.
                windowEnd = scheduler.Now + dueTime;
                observer.OnNext(value);
                timer.Disposable = scheduler.Schedule(dueTime, () => {
                    lock (gate) {
                        if (pending) {
                            pending = false;
                            Emit(last);
                        }
                    }
                });
            }
            return new CompositeDisposable(source.Subscribe(Observer.Create<T>(
                value => {
                    lock (gate) {
                        if (scheduler.Now < windowEnd) {
                            (pending, last) = (true, value);
                            return;
                        }
                        Emit(value);
                    }
                },
                error => { lock (gate) { pending = false; observer.OnError(error); } },
                () => {
                    lock (gate) {
                        if (pending) {
                            pending = false;
                            observer.OnNext(last);
                        }
                        observer.OnCompleted();
                    }
                })), timer);
        }
    }
}

namespace Brarovo.Framework.Common.Annotations {
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                    AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class NotNullAttribute : Attribute {
    }
}
