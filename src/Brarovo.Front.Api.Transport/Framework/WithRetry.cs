/*
 * Runs an action up to a given number of attempts, optionally sleeping on the calling thread
 * between attempts. It retries only on the listed exception types, or on any exception when none
 * are listed. The non-generic Do wraps the action as a function returning null and shares the
 * generic loop. When every attempt fails, the collected exceptions are thrown together in an
 * AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.Transport.Framework
{
    public static class WithRetry
    {
        public static void Do(Action action, int maxAttemptCount, TimeSpan? retryInterval = null, params Type[] exceptionTypes)
        {
            Do<object>(() => { action(); return null; }, maxAttemptCount, retryInterval, exceptionTypes);
        }

        public static T Do<T>(Func<T> action, int maxAttemptCount, TimeSpan? retryInterval = null, params Type[] exceptionTypes)
        {
            // Each listed type must be Exception or derive from it; otherwise the call fails
            // before any attempt is made.
            if (exceptionTypes != null && !Array.TrueForAll(exceptionTypes, typeof(Exception).IsAssignableFrom))
            {
                throw new ArgumentException("Type of acceptableExceptionType must be Exception type");
            }

            var exceptions = new List<Exception>();
            for (int currentTry = 0; currentTry < maxAttemptCount; currentTry++)
            {
                try
                {
                    // There is no sleep before the first attempt: with 3 attempts and a 1-second
                    // interval, the waits add up to 2 seconds.
                    if (retryInterval.HasValue && currentTry > 0)
                    {
                        Thread.Sleep(retryInterval.Value);
                    }

                    return action();
                }
                catch (Exception ex)
                {
                    if (exceptionTypes != null && exceptionTypes.Length > 0)
                    {
                        // Matching is by exact runtime type, so an exception derived from a listed
                        // type is rethrown at once rather than retried.
                        if (Array.IndexOf(exceptionTypes, ex.GetType()) >= 0)
                        {
                            exceptions.Add(ex);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    else
                    {
                        exceptions.Add(ex);
                    }
                }
            }

            // Reached after maxAttemptCount failures. With a maxAttemptCount of zero or less, no
            // attempt is made and the AggregateException is empty.
            throw new AggregateException(exceptions);
        }
    }
}
