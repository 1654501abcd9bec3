/*
 * Keeps at most one registration per identifier in a concurrent dictionary, each with its own
 * CancellationTokenSource. A registration removes its entry when disposed, through the
 * UnregisterWorker callback handed to it, so the entry lasts until its owner disposes it.
 * CancelFirst only signals a token; the entry stays until disposal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PelsaRix
{
    public class WorkRegistrar<T>:IWorkRegistrar<T>
    {
        ConcurrentDictionary<T, WorkRegistration<T>> registeredWorkers;

        public WorkRegistrar()
        {
            registeredWorkers = new ConcurrentDictionary<T, WorkRegistration<T>>();
        }

        public WorkRegistration<T> RegisterWorker(T workIdentifier)
        {
            var registration = new WorkRegistration<T>(workIdentifier, UnregisterWorker);

            // On a duplicate identifier the existing registration is left as is, and the new one's
            // token source is disposed before throwing.
            if (!registeredWorkers.TryAdd(workIdentifier, registration))
            {
                registration.CancellationTokenSource.Dispose();
                throw new ApplicationException("Work already registered for this identifier");
            }
            Console.WriteLine("Registered work for tracker for " + workIdentifier.ToString()); 
            return registration;
        }

        void UnregisterWorker(T workIdentifier)
        {
            WorkRegistration<T> ignored;

            // Disposing a registration twice reaches here a second time and throws.
            if (!registeredWorkers.TryRemove(workIdentifier, out ignored))
            {
                throw new ApplicationException("Work already unregistered for this identifier");
            }
            Console.WriteLine("WorkRegistrar unregistered work for " + workIdentifier.ToString());
        }

        public bool WorkerIsRegistered(T identifier)
        {
            return registeredWorkers.ContainsKey(identifier);
        }

        public void CancelFirst(Func<T, bool> predicate)
        {
            // ConcurrentDictionary enumeration has no defined order, so "first" is the first match
            // found, not the earliest registered.
            foreach (var workRegistrationLookup in registeredWorkers)
            {
                if (predicate(workRegistrationLookup.Key))
                {
                    Console.WriteLine($"WorkRegistrar cancelling work for {workRegistrationLookup.Value.Identifier}");
                    workRegistrationLookup.Value.CancellationTokenSource.Cancel();
                    return;
                }
            }

            Console.Error.WriteLine("WorkRegistrar:CancelFirst attempted to cancel a work but no registered worker satisfied the predicate.");
        }

        public IEnumerable<T> RegisteredIdentifiers()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so later registrations do not change
            // the returned collection.
            return registeredWorkers.Keys;
        }
    }
}
