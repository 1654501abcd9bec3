/*
 * Queues work items per tracker serial number in RequestedWork and runs them one at a time against
 * a connected tracker. DoAllWorkFor marks the tracker busy, takes the next item until none remain,
 * mirrors each item's status into the shared app state, and removes items that finish or fail. Its
 * finally block marks the work ceased and clears the tracker's status, however the loop ends.
 * Items reach the device only through the transact delegate built in DoWork. The other methods
 * forward requests to RequestedWork or filter its serial numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SimpleInjector;
using XLabs.Ioc;

namespace PelsaRix
{
    public class WorkManager : IWorkManagerRequests, IWorkManagerProcess
    {
        readonly RequestedWork requestedWork;
        private AppStateHolder appStateHolder;

        private readonly ICrashReporter crashReporter;

        public WorkManager(
            RequestedWork requestedWork,
            AppStateHolder appStateHolder,
            ICrashReporter crashReporter)
        {
            this.crashReporter = crashReporter;
            this.appStateHolder = appStateHolder;
            this.requestedWork = requestedWork;
        }

        async Task<IEnumerable<string>> serialNumbersWithPendingWork()
        {
            return await requestedWork.SerialNumbersWithPendingWork();
        }

        public async Task RequestWork(IWork work)
        {
            await requestedWork.Add(work);
        }

        public async Task RequestStopAllWork(string serial)
        {
            await requestedWork.TerminateAndRemove(serial, null);
        }

        public async Task RequestStopWork(WorkType workType, string serial)
        {
            // Unlike RequestStopAllWork, this removes only items of the given type for that
            // serial.
            await requestedWork.TerminateAndRemove(serial, (work) => work.IsOfType(workType));
        }

        public async Task TerminateAndRemoveAllWork()
        {
            await requestedWork.TerminateAndRemoveAll();
        }

        public virtual IObservable<IEnumerable<string>> PendingWorkChanged
        {
            get { return requestedWork.PendingWorkChanged; }
        }

        public async Task DoAllWorkFor(BatteryTrackerBLE tracker,CancellationToken masterCancellationToken)
        {
            try
            {
                // The finally block pairs this with MarkWorkCeased and runs even if this call
                // throws.
                await requestedWork.MarkWorkOngoing(tracker.BroadcastSerialNumber);

                while (true)
                {
                    // The master token is checked only between items; inside an item it reaches
                    // the work through DoWork.
                    if (masterCancellationToken.IsCancellationRequested)
                    {
                        Console.WriteLine("WorkManager:DoAllWorkFor saw that token is cancelled. Throwing exception up stack.");
                        throw new OperationCanceledException("Token was cancelled");
                    }

                    // A null result means no item is left for this serial, which ends the loop
                    // normally.
                    IWork work = await requestedWork.GetNextWorkFor(tracker.BroadcastSerialNumber);

                    if (work == null)
                    {
                        break;
                    }


                    Console.WriteLine(string.Format("Performing work of type {0} for {1}", work.Type,
                                                    tracker.BroadcastSerialNumber));

                    // Status updates are keyed by serial, replacing the previous item's entry;
                    // Subscribe does not await the async lambda, so an update can land after the
                    // item ends.
                    var statusSubscription = work.StatusChanges.Subscribe(async status =>
                    {
                        await appStateHolder.UpdateState((currentState) =>
                        {
                            currentState.TrackerWorkStatuses =
                               currentState.TrackerWorkStatuses.SetItem(tracker.BroadcastSerialNumber, status);

                            return currentState;
                        });
                    });
                    try
                    {
                        // The using block ends this item's status updates before any catch block
                        // runs or the next item starts.
                        using (statusSubscription)
                        {
                            await work.PrepareForStartOrResume(tracker);

                            await DoWork(tracker, work, masterCancellationToken);

                            // The predicate matches this exact instance, so other queued items for
                            // the serial remain.
                            await requestedWork.TerminateAndRemove(tracker.BroadcastSerialNumber, (w) => w == work);
                        }
                    }
                    catch (WorkCannotContinueException ex)
                    {
                        // This item is removed and the loop moves on; by contrast an
                        // OperationCanceledException leaves the item queued, and if the master
                        // token was cancelled the check at the top of the loop then throws.
                        Console.WriteLine("The requested work cannot continue and must be rejected. Reason: " + ex.Message);
                        await requestedWork.TerminateAndRemove(tracker.BroadcastSerialNumber, (w) => w == work);
                        crashReporter.LogHandledException("A work item cannot threw a WorkCannotContinueException. Work was removed.", ex);
                    }
                    catch (OperationCanceledException ex)
                    {
                        //Current work operation timed out, but as long as the device wasn't disconnected we continue working.
                        Console.WriteLine("WorkManager.DoAllWorkFor " + tracker.BroadcastSerialNumber + " caught OperationCancelledException. Ignoring so next work can potentially begin.");
                    }
                    catch (TimeoutException)
                    {
                        // Timeout and disconnect exceptions leave the item queued and end
                        // DoAllWorkFor after the finally block.
                        Console.WriteLine("Work timed out. Propagating exception...");
                        throw;
                    }
                    catch (NeedToDisconnectException)
                    {
                        Console.WriteLine("Work needs device to disconnect.");
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure removes the item and logs it, then the loop continues
                        // with the next item.
                        await requestedWork.TerminateAndRemove(tracker.BroadcastSerialNumber, (w) => w == work);
                        crashReporter.LogHandledException("A work item threw an unexpected exception. Work was removed.", ex);
                    }
                }
            }
            finally
            {
                // Clearing the status entry lets the UI drop this tracker's progress after work
                // stops.
                await requestedWork.MarkWorkCeased(tracker.BroadcastSerialNumber);
                await appStateHolder.UpdateState((currentState) =>
                {
                    currentState.TrackerWorkStatuses = currentState.TrackerWorkStatuses.Remove(tracker.BroadcastSerialNumber);
                    return currentState;
                });
                Console.WriteLine("Returning from DoAllWorkFor for " + tracker.BroadcastSerialNumber);
            }
        }

        private async Task DoWork(BatteryTrackerBLE tracker, IWork work, CancellationToken token)
        {
            await work.ProcessWork(tracker, token, appStateHolder, async (commandToTransact, cancellationToken) =>
            {
                Console.WriteLine("Transacting command " + commandToTransact.Name);
                await tracker.DriveCommand(commandToTransact, cancellationToken);
                // Result is read only after DriveCommand completes; each work item casts it to its
                // own response type.
                return commandToTransact.Result;
            });
        }

        public async Task<IEnumerable<string>> TrackersWithPendingWork(IEnumerable<string> availableDevices)
        {
            var pendingWorkSerials = await requestedWork.SerialNumbersWithPendingWork();

            // Keeps serials found in both sets, e.g. pending {A, B} and available {B, C} give {B}.
            return pendingWorkSerials.Intersect(availableDevices);
        }

        public virtual async Task<bool> TrackersHasPendingWork(string focusedTracker)
        {
            var pendingWorkSerials = await requestedWork.SerialNumbersWithPendingWork();
            return pendingWorkSerials.Contains(focusedTracker);
        }

        public async Task<string> GetNextTrackerWithPendingWork(
            Func<IEnumerable<string>, string> selectorFunc)
        {
            var pendingWorkSerials = await requestedWork.SerialNumbersWithPendingWork();
            // The selector receives the full pending list, which may be empty.
            return selectorFunc(pendingWorkSerials);
        }
    }
}
