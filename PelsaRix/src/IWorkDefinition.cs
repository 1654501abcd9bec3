/*
 * Generic work definition whose TResult and TState must be reference types. GetUpdatedState
 * returns a TState from the current one and a tracker. ProcessWork uses the same transact delegate
 * shape as IWork. Results and status changes stream out as observables.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelsaRix;
using System.Reactive.Subjects;

namespace PelsaRix
{
    public interface IWorkDefinition<TResult, TState> where TResult : class where TState : class
    {
		BatteryTrackerCommandFactory CommandFactory { get; }
		IObservable<TResult> Results { get; }
		WorkType Type { get; }
		Task<TState> GetUpdatedState(TState currentState, BatteryTrackerBLE tracker);
        Task ProcessWork(TState state, BatteryTrackerBLE tracker,
            CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact);
        IObservable<WorkStatus> StatusChanges { get; }
    }
}
