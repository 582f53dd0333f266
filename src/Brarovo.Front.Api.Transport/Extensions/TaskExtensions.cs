/*
 * Awaits a task but gives up with TimeoutException if it has not finished within the given time;
 * the original task is not cancelled and keeps running.
 */
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.Transport.Extensions
{
    public static class TaskExtensions
    {
        public static async Task WithTimeout(this Task task, TimeSpan timeout)
        {
            var taskCompletionTask = await Task.WhenAny(task, Task.Delay(timeout));

            if (task != taskCompletionTask)
            {
                throw new TimeoutException();
            }

            // Awaiting the finished task rethrows its own exception or cancellation rather than
            // swallowing it.
            await task;
        }
    }
}
