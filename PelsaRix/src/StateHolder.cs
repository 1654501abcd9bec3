using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace PelsaRix
{
    /// <summary>
    /// Holds one immutable state value and replaces it only through UpdateState. Updates are
    /// applied one at a time, in the order they were requested: each builds a TBuilder from the
    /// latest state, lets the caller edit it, builds the new state, stores it as LatestState and
    /// publishes it to the projections. The state starts as the builder's DefaultState.
    /// </summary>
    public abstract class StateHolder<TState, TBuilder>
        where TBuilder : struct, IHeldStateBuilder<TState, TBuilder>
    {
        readonly object latestStateLock = new object();
        TState latestState;

        readonly BehaviorSubject<TState> states;
        readonly ActionBlock<PendingUpdate> updates;

        class PendingUpdate
        {
            public Func<TBuilder, TBuilder> Update;
            public TaskCompletionSource<bool> Applied =
                new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        protected StateHolder()
        {
            latestState = new TBuilder().DefaultState();
            states = new BehaviorSubject<TState>(latestState);
            updates = new ActionBlock<PendingUpdate>(Apply,
                new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 });
        }

        /// <summary>
        /// The state as of the last applied update.
        /// </summary>
        public TState LatestState
        {
            get
            {
                lock (latestStateLock)
                {
                    return latestState;
                }
            }
        }

        /// <summary>
        /// A stream of one part of the state: it starts with the part's current value and then
        /// gives each new value of that part, skipping updates that leave the part unchanged.
        /// </summary>
        public IObservable<T> Project<T>(Func<TState, T> selector)
        {
            return states.Select(selector).DistinctUntilChanged();
        }

        /// <summary>
        /// Queues an update. The outer task completes once the update is queued; the inner task
        /// completes once the new state is stored and has been published to every subscriber (it
        /// faults if the update function, Build or a subscriber throws). Await it with Unwrap() to
        /// read the new state afterwards. Must not be waited on synchronously from a subscriber,
        /// because updates run one at a time.
        /// </summary>
        public Task<Task> UpdateState(Func<TBuilder, TBuilder> update)
        {
            var pending = new PendingUpdate { Update = update };
            if (!updates.Post(pending))
            {
                throw new InvalidOperationException("The state holder no longer accepts updates.");
            }
            return Task.FromResult<Task>(pending.Applied.Task);
        }

        void Apply(PendingUpdate pending)
        {
            TState next;
            try
            {
                var builder = new TBuilder();
                builder.InitializeFrom(LatestState);
                builder = pending.Update(builder);
                next = builder.Build();
            }
            catch (Exception e)
            {
                pending.Applied.TrySetException(e);
                return;
            }

            lock (latestStateLock)
            {
                latestState = next;
            }

            try
            {
                states.OnNext(next);
                pending.Applied.TrySetResult(true);
            }
            catch (Exception e)
            {
                Console.WriteLine($"ERROR: A state subscriber threw: {e}");
                pending.Applied.TrySetException(e);
            }
        }
    }
}
