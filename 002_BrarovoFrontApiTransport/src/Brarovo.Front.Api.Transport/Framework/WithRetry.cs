using System;
using System.Collections.Generic;
using System.Threading;

namespace Brarovo.Front.Api.Transport.Framework
{
    public static class WithRetry
    {
        public static void Do(Action action, int maxAttemptCount, TimeSpan? retryInterval, Type acceptableExceptionType)
        {
            Do<object>(() => { action(); return null; }, maxAttemptCount, retryInterval, acceptableExceptionType);
        }

        public static T Do<T>(Func<T> action, int maxAttemptCount, TimeSpan? retryInterval, Type acceptableExceptionType)
        {
            if (!typeof (Exception).IsAssignableFrom(acceptableExceptionType))
            {
                throw new ArgumentException("Type of acceptableExceptionType must be Exception type");
            }

            var exceptions = new List<Exception>();
            for (int currentTry = 0; currentTry < maxAttemptCount; currentTry++)
            {
                try
                {
                    if (retryInterval.HasValue && currentTry > 0)
                    {
                        Thread.Sleep(retryInterval.Value);
                    }

                    return action();
                }
                catch (Exception ex)
                {
                    if (acceptableExceptionType != null)
                    {
                        if (ex.GetType() == acceptableExceptionType)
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

            throw new AggregateException(exceptions);
        }
    }
}
