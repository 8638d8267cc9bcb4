using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// Runs work on the UI thread whose context it was given, inline when already on it. The task
    /// ends when the work, and any task it returns, ends.
    /// </summary>
    public class SynchronizationContextService
    {
        private readonly SynchronizationContext synchronizationContext;
        private readonly int threadId;

        /// <summary>
        /// Must be built on the UI thread.
        /// </summary>
        public SynchronizationContextService(SynchronizationContext synchronizationContext)
        {
            this.synchronizationContext = synchronizationContext ?? throw new ArgumentNullException(nameof(synchronizationContext));
            this.threadId = Thread.CurrentThread.ManagedThreadId;
        }

        public Task RunAsync(Action action)
        {
            return RunAsync(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        public Task RunAsync(Func<Task> func)
        {
            if (Thread.CurrentThread.ManagedThreadId == threadId)
            {
                try
                {
                    return func();
                }
                catch (Exception ex)
                {
                    return Task.FromException(ex);
                }
            }

            var completion = new TaskCompletionSource<object>();
            synchronizationContext.Post(async _ =>
            {
                try
                {
                    await func();
                    completion.SetResult(null);
                }
                catch (Exception ex)
                {
                    completion.SetException(ex);
                }
            }, null);
            return completion.Task;
        }
    }
}
