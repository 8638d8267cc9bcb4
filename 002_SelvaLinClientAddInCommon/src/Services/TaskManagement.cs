/*
 * Runs asynchronous jobs in the background and lets a caller poll their state by id. Each
 * dictionary entry pairs a TaskModel, which pollers read, with the running Task and the
 * CancellationTokenSource passed in by the creator. CreateTask starts the job and stores the
 * entry. GetTask turns the Task's state into the model's Status, Result and MaxProgress each time
 * it is called. CancelTask signals the token. Nothing here removes an entry, so finished jobs stay
 * queryable.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using SelvaLin.Client.AddIn.Common.Models;
using SelvaLin.Client.AddIn.Common.Models.Enums;
using SelvaLin.Client.AddIn.Common.Models.Responses;

namespace SelvaLin.Client.AddIn.Common.Services
{
    /// <summary>
    /// The add-in offers an asynchronous function that requires the front-end to periodically invoke a certain interface to check if the task has been completed
    /// The add-in backend has a dedicated thread to process the task
    /// </summary>
    public class TaskManagement : ITaskManagement
    {
        /// <summary>
        /// Keyed by task id. Item1 is the model returned to pollers, Item2 is the job (null if
        /// starting it threw), and Item3 is the source whose token CancelTask signals.
        /// </summary>
        private readonly ConcurrentDictionary<string, ValueTuple<TaskModel, Task<WebView2Response>, CancellationTokenSource>> dict;
        public TaskManagement()
        {
            dict = new ConcurrentDictionary<string, ValueTuple<TaskModel, Task<WebView2Response>, CancellationTokenSource>>();
        }

        /// <summary>
        /// Unknown ids are ignored, and a job that has already finished is left alone. Signalling
        /// the token only stops a job that has not started yet, or one whose delegate observes the
        /// token itself.
        /// </summary>
        public void CancelTask(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("id");
            }
            if (dict.TryGetValue(id, out var item))
            {
                if (!item.Item2.IsCompleted && !item.Item2.IsCanceled)
                {
                    item.Item3.Cancel();
                }
            }
        }

        /// <summary>
        /// Creates a task and saves it into dict
        /// </summary>
        public string CreateTask(string taskId, Func<Task<WebView2Response>> func, CancellationTokenSource tokenSource, uint limitProgress = 100)
        {
            // Keeps the job from running func before its entry is stored in the dictionary. If the
            // signal does not come within 5000 ms, the job starts anyway.
            ManualResetEventSlim mre = new ManualResetEventSlim(false);
            ValueTuple<TaskModel, Task<WebView2Response>, CancellationTokenSource> item1 = new ValueTuple<TaskModel, Task<WebView2Response>, CancellationTokenSource>(new TaskModel()
            {
                MaxProgress = 0,
                LimitProgress = limitProgress
            }, null, tokenSource);
            // If reading the token or starting the job throws, the entry is still stored, with
            // status Failed and no task attached.
            try
            {
                Task<WebView2Response> t2 = Task.Run(async () =>
                {
                    mre.Wait(5000);
                    return await func().ConfigureAwait(false);
                }, tokenSource.Token);

                item1.Item1.Status = Common.Models.Enums.TaskStatus.Processing;
                item1.Item2 = t2;
            }
            catch
            {
                item1.Item1.Status = Common.Models.Enums.TaskStatus.Failed;
            }

            // With a duplicate taskId, TryAdd returns false and the existing entry is kept. The
            // new job then runs untracked while its id is still returned. Set comes after the add,
            // so a waiting job normally starts only once an entry exists.
            dict.TryAdd(taskId, item1);
            mre.Set();
            return taskId;
        }
        /// <summary>
        /// Creates a task and saves it into dict
        /// </summary>
        public string CreateTask(Func<Task<WebView2Response>> func, CancellationTokenSource tokenSource)
        {
            // A fresh Guid string keeps generated ids distinct from each other.
            string id = Guid.NewGuid().ToString();
            return CreateTask(id, func, tokenSource);
        }

        /// <summary>
        /// Front-end inquires about task status
        /// </summary>
        public TaskModel GetTask(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("id");
            }
            if (dict.TryGetValue(id, out var item))
            {
                // States are checked in the order canceled, faulted, completed. A job that is
                // still running keeps its Processing status and its progress unchanged.
                if (item.Item2 != null)
                {
                    if (item.Item2.IsCanceled)
                    {
                        item.Item1.Status = Common.Models.Enums.TaskStatus.Canceled;
                    }
                    else if (item.Item2.IsFaulted)
                    {
                        item.Item1.Status = Common.Models.Enums.TaskStatus.Failed;
                    }
                    else if (item.Item2.IsCompleted)
                    {
                        // Completion reports full progress, which is LimitProgress (100 unless the
                        // creator passed another limit).
                        item.Item1.MaxProgress = item.Item1.LimitProgress;
                        // Result is read only once the job ran to completion; a job that threw
                        // is reported Failed above without reading it.
                        item.Item1.Result = item.Item2.Result;
                        if (item.Item1.Result.IsSuccess)
                        {
                            item.Item1.Status = Common.Models.Enums.TaskStatus.Completed;
                        }
                        else
                        {
                            item.Item1.Status = Common.Models.Enums.TaskStatus.Failed;
                        }
                    }
                }
                return item.Item1;
            }
            return null;
        }

        /// <summary>
        /// Simulates progress for a job still running: each poll adds mockStep to MaxProgress,
        /// capped at 90. With mockStep 30, successive polls read 30, 60, 90, 90. On completion it
        /// jumps to 100 regardless of LimitProgress.
        /// </summary>
        public TaskModel GetTask(string id, uint mockStep)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("id");
            }
            if (dict.TryGetValue(id, out var item))
            {
                if (item.Item2 != null)
                {
                    if (item.Item2.IsCanceled)
                    {
                        item.Item1.Status = Common.Models.Enums.TaskStatus.Canceled;
                    }
                    else if (item.Item2.IsFaulted)
                    {
                        item.Item1.Status = Common.Models.Enums.TaskStatus.Failed;
                    }
                    else if (item.Item2.IsCompleted)
                    {
                        item.Item1.MaxProgress = 100;
                        item.Item1.Result = item.Item2.Result;
                        if (item.Item1.Result.IsSuccess)
                        {
                            item.Item1.Status = Common.Models.Enums.TaskStatus.Completed;
                        }
                        else
                        {
                            item.Item1.Status = Common.Models.Enums.TaskStatus.Failed;
                        }
                    }
                    else
                    {
                        item.Item1.MaxProgress = Math.Min(item.Item1.MaxProgress + mockStep, 90);
                    }
                }
                return item.Item1;
            }
            return null;
        }
    }
}
