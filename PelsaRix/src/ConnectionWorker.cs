using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace PelsaRix
{
    public class ConnectionWorker
    {
        private readonly IDeviceManager deviceManager;
        private readonly AppStateHolder appStateHolder;
        private readonly IObservable<System.Reactive.Unit> connectionStateChangeTrigger;
        private readonly IWorkManagerProcess workManager;
        private readonly IWorkActions workActions;
        private readonly IConnectionActions connectionActions;
        private readonly IWorkConditions workConditions;

        public ConnectionWorker(AppStateHolder appStateHolder, IWorkManagerProcess workManager, IDeviceManager deviceManager, IWorkActions workActions, IConnectionActions connectionActions, IWorkConditions workConditions)
        {
            this.workConditions = workConditions;
            this.connectionActions = connectionActions;
            this.workActions = workActions;
            this.workManager = workManager;
            this.appStateHolder = appStateHolder;
            this.deviceManager = deviceManager;
        }

        public virtual async Task DoAllRequestedWork()
        {
            // A capacity of 2 keeps state-change events from piling up: extra Posts are dropped
            // while two are queued, and one queued event is enough to trigger another pass.
            var eventSerializer =
                  new BufferBlock<System.Reactive.Unit>(new DataflowBlockOptions
                  {
                      BoundedCapacity = 2
                  });

            eventSerializer.Post(System.Reactive.Unit.Default); //prime the variable to trigger immediately;

            var workerTasks = new List<Task>();
            var workRegistrar = new WorkRegistrar<string>();

            var maxWorkers = deviceManager.MaxConnections;

            //create a token we can cancel
            //This will be cancelled if the org changes
            var masterCancellationTokenSource = new CancellationTokenSource();

            // Each connection state change wakes the outer loop through the buffer instead of
            // running the loop concurrently.
            var connectionStateChangesSubscription = workConditions.ConnectionStateChangeSource().Subscribe(b => eventSerializer.Post(System.Reactive.Unit.Default));

            //attempt to keep track of when the Org changes
            //in theory, the device is only accessible if it is within Bluetooth range and therefore in position to be worked on
            var originalOrgId = appStateHolder.LatestOrganizationId;


            var organizationSubscription = appStateHolder.CurrentOrganizationId
                                                                .Do(orgId =>
                                                                {
                                                                    // A null organisation on either side counts as a
                                                                    // change, so any sign-out or organisation switch
                                                                    // cancels all work for the rest of this run. The
                                                                    // queue is emptied without waiting, so its failure
                                                                    // cannot take the process down.
                                                                    if (orgId == null || originalOrgId == null || !originalOrgId.Equals(orgId))
                                                                    {
                                                                        masterCancellationTokenSource.Cancel();
                                                                        workManager.TerminateAndRemoveAllWork();
                                                                        Console.WriteLine("Master cancellation token has been cancelled because org Id changed.");
                                                                    }
                                                                }).Subscribe();

            while (true)
            {
                // Inner loop: fills free connection slots one tracker at a time until the slots
                // are full, no viable tracker is left, or everything was cancelled.
                while (true)
                {
                    //get the state of our currently available trackers and which ones are currently processing work
                    var currentState = appStateHolder.LatestState;


                    //tell the active work tasks to cancel if they are no longer reachable or if there is a focused tracker delay other work
                    await workActions.CancelWorkIfNecessary(currentState, maxWorkers, masterCancellationTokenSource, workerTasks, workRegistrar);

                    //if we cancelled everything, break and go do scanning lifecycle
                    if (masterCancellationTokenSource.IsCancellationRequested)
                    {
                        Console.WriteLine("All work has been canceled. Don't start any new.");
                        break;
                    }

                    // Example: with MaxConnections 3 and three registered trackers, no new work is
                    // started until one finishes or is cancelled.
                    if (workRegistrar.RegisteredIdentifiers().Count() >= maxWorkers)
                    {
                        Console.WriteLine("Will not start any more work. All connection slots are used.");
                        break;
                    }


                    var serialNumbersWithRegisteredWork = workRegistrar.RegisteredIdentifiers();

                    var focusedTracker = await appStateHolder.FocusedTracker.FirstAsync();

                    var serialNumberOfNextTracker = await workManager.GetNextTrackerWithPendingWork(trackersWithPendingWork =>
                    {
                        //skip the trackers that already have registered work
                        var viableTrackers = trackersWithPendingWork.Except(serialNumbersWithRegisteredWork)
                        //and keep those that are actually available
                                                                    .Intersect(currentState.AvailableTrackersSerialNumbers);

                        //choose the next tracker based on whether it is focused or not
                        return HighestPriorityTracker(viableTrackers, focusedTracker);
                    });

                    if (serialNumberOfNextTracker != null
                        && !serialNumberOfNextTracker.Empty())
                    {
                        Console.WriteLine($"Starting work for tracker: {serialNumberOfNextTracker}");

                        var workRegistration = workRegistrar.RegisterWorker(serialNumberOfNextTracker);
                        var workerTask = connectionActions.TrackerConnectAndDoWorkTask(serialNumberOfNextTracker, workRegistration, masterCancellationTokenSource.Token);

                        workerTasks.Add(workerTask);
                        continue;
                    }
                    else
                    {
                        //stop trying to do work
                        break;
                    }
                }

                var awaitableWorkerTasks = new List<Task>(workerTasks);

                //create a cancellation token to cancel the remembered state change
                var eventSerializerSourcedCancellationTokenSource = new CancellationTokenSource();
                // The worker tasks are awaited together with the next state-change event, so
                // either one wakes the loop.
                var eventSerializerSourcedTask = eventSerializer.ReceiveAsync(eventSerializerSourcedCancellationTokenSource.Token);


                awaitableWorkerTasks.Add(eventSerializerSourcedTask);

                Console.WriteLine($"Waiting on {workerTasks.Count()} worker tasks");

                //wait for any worker task to finish or for a connection state change
                await Task.WhenAny(awaitableWorkerTasks);

                // Cancelling the unused receive keeps a stale pending receive from taking the next
                // event.
                eventSerializerSourcedCancellationTokenSource.Cancel();

                //remove the finished worker tasks, reporting any that failed
                foreach (var faultedTask in workerTasks.Where(t => t.IsFaulted))
                {
                    Console.Error.WriteLine($"A worker task failed. {faultedTask.Exception}");
                }
                workerTasks.RemoveAll(t => t.IsCompleted || t.IsFaulted || t.IsCanceled);

                //if the master token was cancelled, this means everything must stop
                if (masterCancellationTokenSource.IsCancellationRequested)
                {
                    Console.WriteLine($@"MasterCancellationToken is cancelled. Wait for all workers to complete");

                    try
                    {
                        await Task.WhenAll(workerTasks);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"An exception was thrown while waiting for tasks to complete. {e}");
                    }

                    break;
                }
                else
                {
                    //otherwise;
                    //await the updated state that should have fired the connection state
                    var currentTrackers = await appStateHolder.AvailableTrackersSerialNumbers.FirstAsync();


                    var trackersWithPendingWork = await workManager.TrackersWithPendingWork(currentTrackers);

                    //if there is no more pending work, exit the loop.
                    //but, we should stick around until all of the spawned worker tasks have finished
                    if (trackersWithPendingWork.Empty() && workerTasks.Empty())
                    {
                        break;
                    }
                    else
                    {
                        //otherwise, go through the loop again
                        eventSerializerSourcedCancellationTokenSource = null;
                    }
                }
            }

            connectionStateChangesSubscription.Dispose();
            organizationSubscription.Dispose();
        }

        /// <summary>
        /// The focused tracker wins when it is viable; otherwise the first viable one. Returns null
        /// when there is none, which ends the inner loop.
        /// </summary>
        string HighestPriorityTracker(IEnumerable<string> serialNumbers, string focusedTracker)
        {
            if (focusedTracker != string.Empty && serialNumbers.Contains(focusedTracker))
            {
                return focusedTracker;
            }

            return serialNumbers.FirstOrDefault();
        }
    }
}
