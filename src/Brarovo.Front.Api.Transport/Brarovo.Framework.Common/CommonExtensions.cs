/*
 * Small null-tolerant helpers for sequences, strings, JSON and reader-writer locks, all extension
 * methods with no shared state. Some sequence helpers treat null as empty (EmptyIfNull,
 * NullOrEmpty, NotNullAndAny). Others throw ArgumentNullException at the call (Join, Except,
 * Split, IndexOf). The lock helpers enter the lock when called and return a disposable that exits
 * it, for use in a using block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Brarovo.Framework.Common {
    public static class EnumerableExtensions {
        public static T[] EmptyIfNull<T>(this T[] source) {
            return source ?? Array.Empty<T>();
        }

        /// <summary>
        /// Any stops after the first element, so this pulls at most one element of a lazy sequence;
        /// NotNullAndAny behaves the same.
        /// </summary>
        public static bool NullOrEmpty<T>(this IEnumerable<T> source) {
            return source == null || !source.Any();
        }

        public static bool NotNullAndAny<T>(this IEnumerable<T> source) {
            return source != null && source.Any();
        }

        public static string Join<T>(this IEnumerable<T> source, string separator) {
            return string.Join(separator, source ?? throw new ArgumentNullException(nameof(source)));
        }

        public static bool In<T>(this T value, params T[] values) {
            return values.Contains(value);
        }

        public static bool NotIn<T>(this T value, params T[] values) {
            return !values.Contains(value);
        }

        /// <summary>
        /// The null checks run at the call, but the set difference is lazy and yields each key only
        /// once. For example, first [A(key 1), B(key 1), C(key 2)] minus second [D(key 2)] gives
        /// only A.
        /// </summary>
        public static IEnumerable<T> Except<T, TKey>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, TKey> keySelector) {
            if (first == null)
                throw new ArgumentNullException(nameof(first));
            if (second == null)
                throw new ArgumentNullException(nameof(second));
            return first.Except(second, EqualityComparerByKey<T>.Create(keySelector));
        }

        /// <summary>
        /// Each item is tested once, in source order, and both lists keep that order; both out
        /// lists are new on every call.
        /// </summary>
        public static void Split<T>(this IEnumerable<T> source, Func<T, bool> predicate, out List<T> matching, out List<T> notMatching) {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            matching = new List<T>();
            notMatching = new List<T>();
            foreach (var item in source)
                (predicate(item) ? matching : notMatching).Add(item);
        }

        /// <summary>
        /// Returns the zero-based position of the first match and stops there; gives -1 when
        /// nothing matches or the sequence is empty.
        /// </summary>
        public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate) {
            var index = 0;
            foreach (var item in source ?? throw new ArgumentNullException(nameof(source))) {
                if (predicate(item))
                    return index;
                index++;
            }
            return -1;
        }

        public static IEnumerable<T> AsSequence<T>(this T item) {
            yield return item;
        }
    }

    public static class StringExtensions {
        public static bool IsNullOrEmpty(this string value) {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(this string value) {
            return string.IsNullOrWhiteSpace(value);
        }

        public static string TrimSafe(this string value) {
            return value?.Trim();
        }

        public static string TrimWithEllipsis(this string value, int maxLength) {
            if (value == null || value.Length <= maxLength)
                return value;
            // The result is exactly maxLength characters, counting the ellipsis: "abcdef" with 4
            // gives "abc…", and with 1 gives only "…".
            return maxLength <= 0 ? string.Empty : value.Substring(0, maxLength - 1) + "…";
        }
    }

    public static class JsonExtensions {
        public static string ToJson(this object value) {
            return JsonConvert.SerializeObject(value);
        }
    }

    public static class LockExtensions {
        public static IDisposable GetReadLock(this ReaderWriterLockSlim lockSlim) {
            lockSlim.EnterReadLock();
            // EnterReadLock runs before the releaser exists, so if entering throws, nothing is
            // returned and there is nothing to release.
            return new LockReleaser(lockSlim.ExitReadLock);
        }

        public static IDisposable GetWriteLock(this ReaderWriterLockSlim lockSlim) {
            lockSlim.EnterWriteLock();
            return new LockReleaser(lockSlim.ExitWriteLock);
        }

        private sealed class LockReleaser : IDisposable {
            private Action release;

            public LockReleaser(Action release) {
                this.release = release;
            }

            public void Dispose() {
                // Exchange clears the delegate before invoking it, so a second or concurrent
                // Dispose finds null and the lock is exited only once.
                Interlocked.Exchange(ref release, null)?.Invoke();
            }
        }
    }
}
