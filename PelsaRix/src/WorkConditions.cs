/*
 * Decides, from reactive app state and pending work, when a pool of tracker workers should start,
 * when all of them should stop, and when one should give up its slot. ShouldStartWork combines the
 * focused tracker, the discovered serials, the pending work and the scanning conditions into one
 * answer: true once work is ready, false once scanning should stop. ShouldCancelAllRunningWorkers
 * and ShouldCancelAWorker check a snapshot of state. ConnectionStateChangeSource emits whenever
 * pending work or any of several app state streams changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class WorkConditions : IWorkConditions
    {
        private readonly AppStateHolder appStateHolder;
        private readonly IWorkManagerProcess workManager;
        private readonly ScanningConditions scanningConditions;
        public WorkConditions(
            AppStateHolder appStateHolder,
            IWorkManagerProcess workManager,
            ScanningConditions scanningConditions)
        {
            this.scanningConditions = scanningConditions;
            this.workManager = workManager;
            this.appStateHolder = appStateHolder;
        }

        public virtual async Task<bool> ShouldStartWork()
        {
            System.Console.WriteLine("Waiting until work is ready to be done...");

            // Focused path: ready when the focused serial is non-empty, discovered and among the
            // pending serials. StartWith(false) gives the CombineLatest below a value before any
            // of that happens.
            var focusedWorkReady = this.appStateHolder.FocusedTracker
                .Where(m => m != String.Empty)
                .Debug("non-NullFocusedTracker")
                .CombineLatest(
                    this.appStateHolder.AvailableTrackersSerialNumbers,
                    this.workManager.PendingWorkChanged,
                    (focusedTracker, discoveredTrackerSerials, pendingWork) => {
                        return pendingWork.Contains(focusedTracker) && discoveredTrackerSerials.Contains(focusedTracker);
                    })
                .WhereTrue()
                .Do(_ => System.Console.WriteLine("A tracker is focused and has pending work!"))
                .StartWith(false)
                .Debug("focusedWorkReady");

            // Fallback path: ready when any discovered tracker has pending work. DelaySubscription
            // holds off this check for five seconds, and during that time the outer
            // StartWith(false) supplies the value.
            var delayedWorkReady = this.appStateHolder.AvailableTrackersSerialNumbers
                .CombineLatest(
                    this.workManager.PendingWorkChanged,
                    (discoveredTrackerSerials, pendingWork) => 
                        discoveredTrackerSerials.Any(s => pendingWork.Contains(s)))
                .WhereTrue()
                .StartWith(false)
                .Debug("aDiscoveredTrackerHasAndHasPendingWork")
                .DelaySubscription(TimeSpan.FromSeconds(5))
                .StartWith(false)
                .Debug("delayedAnyWorkReady");

            // True when either path is ready; the focused path can fire at once, the other only
            // after the delay.
            var anyWorkReady = focusedWorkReady
                .CombineLatest(
                    delayedWorkReady,
                    (focusedReady, delayedReady) => focusedReady || delayedReady)
                .Debug("shouldStartWork");

            return await this.scanningConditions.ShouldBeScanning()
                .CombineLatest(anyWorkReady, (shouldContinueScanning, shouldStartWork) => {
                    return new { shouldContinueScanning, shouldStartWork };
                }).Where(conditions => {
                    // Passes at the first moment scanning should stop or work is ready. A stop
                    // takes precedence and gives false even if work is also ready, and Take(1)
                    // ends the wait with that one value.
                    return conditions.shouldContinueScanning == false || conditions.shouldStartWork == true;
                })
                .Select(conditions => {
                    if (conditions.shouldContinueScanning == false)
                        return false;
                    return true;
                })
                .Take(1);
        }

        public virtual async Task<bool> ShouldCancelAllRunningWorkers(AppState currentAppState)
        {
            // Checks run in order and the first match returns, so the log names only the first
            // cause found.
            if (currentAppState.BluetoothState != Plugin.BLE.Abstractions.Contracts.BluetoothState.On)
            {
                Console.WriteLine("Detected that BluetoothState is not on!");
                return true;
            }

            if (currentAppState.AppIsInBackground)
            {
                Console.WriteLine("Detected that app entered/is entering the background!");
                return true;
            }

            if (currentAppState.BluetoothPaused)
            {
                Console.WriteLine("Detected that bluetooth activity has been paused!");
                return true;
            }

            var focusedTracker = currentAppState.FocusedTracker;
            // The pending-work lookup runs only for a non-empty focused serial. This cancels all
            // workers when the focused tracker has pending work but is not among the discovered
            // serials.
            if ((focusedTracker != String.Empty) &&
                (await this.workManager.TrackersHasPendingWork(focusedTracker)) &&
                !currentAppState.AvailableTrackersSerialNumbers.Any(serial => serial == focusedTracker))
            {
                Console.WriteLine($"Tracker {focusedTracker} became focused and has pending work but is not discovered!");
                return true;
            }

            return false;
        }

        public async Task<bool> ShouldCancelAWorker(string focusedTracker, IList<Task> workerTasks, int maxWorkers, IWorkRegistrar<string> workRegistrar)
        {
            var focusedTrackerHasPendingWork = await this.workManager.TrackersHasPendingWork(focusedTracker);
            var allWorkersOccupied = workerTasks.Count == maxWorkers;
            // True only when the focused tracker has no registered worker, has pending work, and
            // the worker count equals maxWorkers. With maxWorkers 2, two tasks, and an
            // unregistered focused tracker that has work, it returns true.
            return !workRegistrar.WorkerIsRegistered(focusedTracker) && focusedTrackerHasPendingWork && allWorkersOccupied;
        }

        public System.IObservable<System.Reactive.Unit> ConnectionStateChangeSource()
        {
            // Each source is reduced to Unit and merged, so a change in any of the six emits one
            // signal that carries no value.
            return new List<System.IObservable<System.Reactive.Unit>>
            {
                this.workManager.PendingWorkChanged.ToUnit(),
                this.appStateHolder.FocusedTracker.ToUnit(),
                this.appStateHolder.AppIsInBackground.ToUnit(),
                this.appStateHolder.AvailableTrackersSerialNumbers.ToUnit(),
                this.appStateHolder.BluetoothPaused.ToUnit(),
                this.appStateHolder.BluetoothState.ToUnit()
            }.Merge();
        }
    }
}
