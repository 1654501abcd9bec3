/*
 * Work contract keyed by tracker serial strings. Pending-work changes stream as serial lists, and
 * queries filter available devices or test one tracker. GetNextTrackerWithPendingWork lets the
 * caller's selector pick from candidates, and DoAllWorkFor runs one tracker's work under a master
 * token.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reactive;
using XLabs.Ioc;
using System.Threading;
using Xamarin.Forms;

namespace PelsaRix {
    public interface IWorkManagerProcess {
        IObservable<IEnumerable<string>> PendingWorkChanged { get; }
		Task DoAllWorkFor(BatteryTrackerBLE tracker, CancellationToken masterCancellationToken);
		Task<IEnumerable<string>> TrackersWithPendingWork(IEnumerable<string> availableDevices);
		Task<bool> TrackersHasPendingWork(string focusedTracker);
		Task<string> GetNextTrackerWithPendingWork(Func<IEnumerable<string>, string> selectorFunc);
        Task TerminateAndRemoveAllWork();
    }
}
