/*
 * Async yes/no checks for starting work, cancelling all workers, or cancelling one given the
 * focused tracker and worker limit, plus a Unit stream of connection changes.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Threading.Tasks;

namespace PelsaRix {
	public interface IWorkConditions {
		Task<bool> ShouldStartWork();
		Task<bool> ShouldCancelAllRunningWorkers(AppState currentAppState);
		Task<bool> ShouldCancelAWorker(string focusedTracker, IList<Task> workerTasks,
				int maxWorkers, IWorkRegistrar<string> workRegistrar);
		IObservable<Unit> ConnectionStateChangeSource();
	}
}
