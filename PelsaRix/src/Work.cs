using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix.Work
{
    /// <summary>
    /// A queued work item for one tracker. The WorkManager runs its definition each time it
    /// connects to the tracker, and the definition's state is kept between attempts, until the
    /// item leaves the queue through Terminate (finished, failed, or stopped). Terminate also
    /// cancels an attempt that is still running.
    /// </summary>
    public class Work<TResult, TState> : IWork where TResult : class where TState : class
    {
        readonly IWorkDefinition<TResult, TState> definition;
        readonly ReplaySubject<TResult> results = new ReplaySubject<TResult>();
        readonly CancellationTokenSource terminationSource = new CancellationTokenSource();
        TState state;
        Exception failure;

        public string TrackerSerial { get; }
        public string CreatedUnderOrgId { get; }
        public WorkType Type => definition.Type;
        public IObservable<WorkStatus> StatusChanges => definition.StatusChanges;

        /// <summary>
        /// Every result of the definition, replayed to late subscribers. It ends when the item
        /// leaves the queue: with the first error the definition reported or the work failed with,
        /// else it completes.
        /// </summary>
        public IObservable<TResult> ResultObservable => results.AsObservable();

        public Work(IWorkDefinition<TResult, TState> definition, string trackerSerial, string createdUnderOrgId)
        {
            this.definition = definition;
            TrackerSerial = trackerSerial;
            CreatedUnderOrgId = createdUnderOrgId;

            // Subscribed at once, so results produced before anyone listens are kept. The
            // definition's own end is held back until Terminate.
            definition.Results.Subscribe(result => results.OnNext(result), RecordFailure);
        }

        /// <summary>
        /// The last result, or null when the work ended without one. Throws the error the work
        /// ended with.
        /// </summary>
        public Task<TResult> ResultObservableLastOrNothing()
        {
            // Continuations run asynchronously: the results end inside the work queue's own
            // processing (Terminate), which must not run the caller's code.
            var last = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            results.LastOrDefaultAsync().Subscribe(
                result => last.TrySetResult(result),
                error => last.TrySetException(error));
            return last.Task;
        }

        public async Task PrepareForStartOrResume(BatteryTrackerBLE tracker)
        {
            try
            {
                state = await definition.GetUpdatedState(state, tracker);
            }
            catch (Exception e) when (EndsTheWork(e))
            {
                RecordFailure(e);
                throw;
            }
        }

        /// <summary>
        /// Work requested under another organization than the current one is refused with
        /// WorkCannotContinueException. Cancellation, timeouts and disconnect requests leave the
        /// item queued for the next connection; any other error is what ResultObservable ends with.
        /// </summary>
        public async Task ProcessWork(BatteryTrackerBLE tracker, CancellationToken cancellationToken, AppStateHolder appStateHolder, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            try
            {
                if (CreatedUnderOrgId != appStateHolder.LatestOrganizationId)
                {
                    throw new WorkCannotContinueException($"{Type} work for {TrackerSerial} was requested under another organization.");
                }

                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, terminationSource.Token))
                {
                    await definition.ProcessWork(state, tracker, linked.Token, transact);
                }
            }
            catch (Exception e) when (EndsTheWork(e))
            {
                RecordFailure(e);
                throw;
            }
        }

        public void Terminate()
        {
            terminationSource.Cancel();

            var error = Volatile.Read(ref failure);
            if (error != null)
            {
                results.OnError(error);
            }
            else
            {
                results.OnCompleted();
            }
        }

        public bool IsOfType(WorkType workDefinitionType)
        {
            return Type == workDefinitionType;
        }

        void RecordFailure(Exception error)
        {
            Interlocked.CompareExchange(ref failure, error, null);
        }

        static bool EndsTheWork(Exception e)
        {
            return !(e is OperationCanceledException || e is TimeoutException || e is NeedToDisconnectException);
        }
    }
}
