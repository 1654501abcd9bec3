/*
 * Decides, on each pass of the connection worker, whether running work must be cut back. It
 * cancels either all of it, through the master token, or a single worker to free a slot for the
 * focused tracker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class WorkActions : IWorkActions
    {
        private readonly IWorkManagerProcess workManager;
        private readonly IWorkConditions workConditions;

        public WorkActions(IWorkManagerProcess workManager, IWorkConditions workConditions)
        {
            this.workConditions = workConditions;
            this.workManager = workManager;
        }

        public virtual async Task CancelWorkIfNecessary(AppState currentAppState, int maxWorkers, CancellationTokenSource masterCancellationTokenSource, List<Task> workerTasks, IWorkRegistrar<string> workRegistrar)
        {

            if (await workConditions.ShouldCancelAllRunningWorkers(currentAppState))
            {
                Console.WriteLine("Cancelling all running workers...");
                masterCancellationTokenSource.Cancel();
                // Returning here skips the focused-tracker check; the caller sees the cancelled
                // master token and starts no new work.
                return;
            }


            var focusedTracker = currentAppState.FocusedTracker;

            if (await workConditions.ShouldCancelAWorker(focusedTracker, workerTasks, maxWorkers, workRegistrar))
            {
                Console.WriteLine("Tracker became focused but all connections are busy processing other trackers. Cancelling another trackers work...");


                // Cancels the first registration whose identifier differs from the focused serial,
                // so the focused tracker's own work is never the one chosen.
                workRegistrar.CancelFirst(registrationId => registrationId != focusedTracker);
            }
        }


    }
}
