/*
 * Provides async helpers for racing a task against a timeout and for awaiting work posted to the
 * UI thread. TimeoutAfter waits on whichever finishes first, the task or a timer on
 * DelayScheduler. If the timer wins, it cancels the caller's token source and throws, while the
 * task itself is not stopped. OnMainThreadAsync bridges a posted callback back to the caller
 * through a TaskCompletionSource.
 */
using System;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Threading.Tasks;
using System.Threading;

using Xamarin.Forms;

namespace PelsaRix
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Public and static, so any code can reassign the scheduler that drives every timeout
        /// timer.
        /// </summary>
        public static IScheduler DelayScheduler = Scheduler.Default;

        public static async Task TimeoutAfter(this Task task, TimeSpan timeout, CancellationTokenSource tokenSource)
        {
            var delayTaskCancellationSource = new CancellationTokenSource();
            var delayTaskObservable = Observable.Timer(timeout, DelayScheduler);

            var delay = delayTaskObservable.ToTask(delayTaskCancellationSource.Token);
			// When the task wins, its timer is cancelled. A task that faulted or was cancelled
			// throws OperationCanceledException, not its own exception.
			if (await Task.WhenAny(task, delay) == task)
            {
                delayTaskCancellationSource.Cancel();
                if (task.Status.Equals(TaskStatus.RanToCompletion))
                {
                    await task;
                }
                else
                {
                    throw new OperationCanceledException("Task externally cancelled");
                }
            }
            else
            {
                // The caller's token is cancelled so cooperative work can stop; the task is not
                // awaited further.
                tokenSource.Cancel();
                throw new TimeoutException("The operation has timed out.");
            }
        }

        /// <summary>
        /// Same race as the non-generic overload, but it returns the task's result when it
        /// completes in time.
        /// </summary>
        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, TimeSpan timeout, CancellationTokenSource tokenSource)
        {
            var delayTaskCancellationSource = new CancellationTokenSource();
            var delayTaskObservable = Observable.Timer(timeout, DelayScheduler);

            var delay = delayTaskObservable.ToTask(delayTaskCancellationSource.Token);
            if (await Task.WhenAny(task, delay) == task)
            {
                delayTaskCancellationSource.Cancel();
                if (task.Status.Equals(TaskStatus.RanToCompletion))
                {
                    return await task;
                }
                else
                {
                    throw new OperationCanceledException("Task externally cancelled");
                }
            }
            else
            {
                tokenSource.Cancel();
                throw new TimeoutException("The operation has timed out.");
            }
        }

        /// <summary>
        /// The posted async lambda cannot be awaited directly, so the completion source hands its
        /// success or exception back to the awaiting caller.
        /// </summary>
        public static async Task OnMainThreadAsync(Func<Task> action)
        {
            var tcs = new TaskCompletionSource<object>();
            Device.BeginInvokeOnMainThread(async () => 
            {
                try
                {
                    await action();
                    tcs.SetResult(new object());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            await tcs.Task;
        }
    }
}
