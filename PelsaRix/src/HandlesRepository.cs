/*
 * Keeps one handles bundle per id, created on first request through the injected factory and
 * cached in a dictionary until it is destroyed. Each subclass supplies which id is current and a
 * label used in warnings. Every read and write of the map goes through DoAtomic with the same
 * one-slot semaphore. The destroy methods do their work synchronously and return a task that has
 * already completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
    using System.Threading;

    public abstract class HandlesRepository : IHandlesRepository
    {
        /// <summary>
        /// Created with a single slot, so at most one holder at a time.
        /// </summary>
        Semaphore _sem;

        public abstract string CurrentId { get; }
        public abstract string RepositoryType { get; }

        protected Dictionary<string, IHandles> HandleMap { get; }
        protected AppStateHolder AppStateHolder { get; }
        protected IHandlesFactory HandlesFactory { get; }

        public OrgSyncRepository CurrentSyncRepository
        {
            get
            {
                IHandles handles = FindCurrent();
                return handles?.SyncRepository;
            }
        }

        public HandlesRepository(AppStateHolder appStateHolder, IHandlesFactory factory)
        {
            AppStateHolder = appStateHolder;
            HandlesFactory = factory;
            HandleMap = new Dictionary<string, IHandles>();

            _sem = new Semaphore(1, 1);
        }

        protected void DoAtomic(Action act)
        {
            Atomic.Do(_sem, act);
        }

        /// <summary>
        /// The check and the creation run inside one DoAtomic call, so the factory is only invoked
        /// when the map lacks the id at that moment. If the factory throws, no entry is stored.
        /// </summary>
        public virtual IHandles FindById(string id)
        {
            IHandles handles = null;

            DoAtomic(() => {
                if (!HandleMap.TryGetValue(id, out handles))
                {
                    HandleMap[id] = HandlesFactory.Create(id);
                }

                handles = HandleMap[id];
            });

            return handles;
        }

        /// <summary>
        /// A non-null id always succeeds and creates the handles if they are missing; only a null
        /// id yields false and null handles.
        /// </summary>
        public virtual bool TryFindForId(string id, out IHandles handles)
        {
            if (id != null)
            {
                handles = FindById(id);
                return true;
            }
            
            handles = null;
            return false;
        }

        public virtual IHandles FindCurrent()
        {
            // CurrentId is read once, so the check and the lookup use the same value; a null id
            // returns null after a warning.
            string id = CurrentId;
            if (id != null)
            {
                return FindById(id);
            }

            Console.WriteLine("WARNING: Current Id is null in " + RepositoryType + " Handles Repository");
            return null;
        }

        public virtual Task DestroyCurrentHandle()
        {
            if (CurrentId != null)
            {
                return DestroyForId(CurrentId);
            }
            else
            {
                Console.WriteLine("WARNING: CurrentId is null in " + RepositoryType + " Handles Repository");
            }

            return Task.FromResult<object>(null);
        }

        public virtual Task DestroyForId(string id)
        {
            DoAtomic(() =>
            {
                IHandles handle;
                if (HandleMap.TryGetValue(id, out handle))
                {
                    handle.Dispose();
                    HandleMap.Remove(id);
                }
                else
                {
                    Console.WriteLine("WARNING: Could not find " + id + " in " + RepositoryType + " Handles Repository. Nothing to destroy.");
                }
            });

            return Task.FromResult<object>(null);
        }

        public virtual Task DestroyAll()
        {
            DoAtomic(() =>
            {
                // Disposing does not change the map, so iterating Keys is allowed here; removal
                // happens afterward in a single Clear.
                foreach (string key in HandleMap.Keys)
                {
                    HandleMap[key].Dispose();
                }
                HandleMap.Clear();
            });

            return Task.FromResult<object>(null);
        }
    }
}
