/*
 * Holds the queued work items for each tracker serial and the set of serials whose work is in
 * progress, and routes every read and change through a single-consumer ActionBlock. Each public
 * method wraps its request in a transaction object, posts it to the block and awaits the
 * transaction's TaskCompletionSource, so callers see results or exceptions as if the call ran
 * directly. After each change, PendingWorkChanged publishes the serials that have queued work and
 * are not marked ongoing. A worker must call MarkWorkOngoing for a serial before GetNextWorkFor,
 * and MarkWorkCeased when done, so that the serial can appear as pending again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace PelsaRix
{
    public partial class RequestedWork
    {
        /// <summary>
        /// Seeded with an empty list, so a new subscriber gets the current pending serials at once.
        /// </summary>
        private BehaviorSubject<IEnumerable<string>> pendingWorkChangedSubject;
        /// <summary>
        /// Processes one transaction at a time and is the only code that touches the work
        /// dictionary and the ongoing list.
        /// </summary>
        private ActionBlock<ITransaction> transactionBuffer;

        public IObservable<IEnumerable<string>> PendingWorkChanged { get; private set; }

        /// <summary>
        /// Pairs a request with a TaskCompletionSource; the block completes or fails it, and the
        /// sending method awaits Completion.
        /// </summary>
        private class Transaction<T>: ITransaction
        {
            public void Complete(T result = default(T))
            {
                // SetResult may run only once per transaction; each branch of ProcessTransaction
                // completes its transaction a single time.
                this.completionSource.SetResult(result);
            }
            public void Fail(Exception exception)
            {
                // TrySetException leaves an already completed transaction unchanged, so a failure
                // raised after Complete does not throw again inside the block's catch.
                this.completionSource.TrySetException(exception);
            }
            public Task<T> Completion()
            {
                return this.completionSource.Task;
            }
            private TaskCompletionSource<T> completionSource = new TaskCompletionSource<T>();
        }
        private class AddTransaction : Transaction<Object>
        {
            public IWork Work;
            public AddTransaction(IWork work)
            {
                this.Work = work;
            }
        }
        private class RemoveTransaction : Transaction<Object>
        {
            public string SerialNumber;
            /// <summary>
            /// Selects which of the serial's work items are terminated and removed.
            /// </summary>
            public Func<IWork, bool> Predicate;
            public RemoveTransaction(Func<IWork, bool> predicate, string serialNumber)
            {
                this.Predicate = predicate;
                this.SerialNumber = serialNumber;
            }
        }
        private class RemoveAllTransaction : Transaction<Object>
        {
            public RemoveAllTransaction() { }
        }
        private class UpdateStateTransaction : Transaction<Object>
        {
            public string SerialNumber;
            /// <summary>
            /// True marks the serial's work as in progress; false clears that mark.
            /// </summary>
            public bool Ongoing;
            public UpdateStateTransaction(string serialNumber, bool ongoing)
            {
                this.Ongoing = ongoing;
                this.SerialNumber = serialNumber;
            }
        }
        private class QuerySerialNumbersWithPendingWorkTransaction : Transaction<IEnumerable<string>>
        {
            public QuerySerialNumbersWithPendingWorkTransaction() { }
        }
        private class GetWorkTransaction : Transaction<IWork>
        {
            public String SerialNumber;
            public GetWorkTransaction(string serialNumber)
            {
                this.SerialNumber = serialNumber;
            }
        }

        public RequestedWork()
        {
            // Both collections are locals captured only by the block's delegate, so every access
            // goes through the single-threaded buffer.
            var requestedWork = new Dictionary<string, List<IWork>>();
            var ongoingWork = new List<string>();

            this.pendingWorkChangedSubject = new BehaviorSubject<IEnumerable<string>>(new List<string>());
            this.PendingWorkChanged = pendingWorkChangedSubject;

            // Create a buffer to ensure that all operations happen one at a time,
            // because the dictionary operations are not all thread safe.
            var dataflowOptions = new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 1 };
            this.transactionBuffer = new ActionBlock<ITransaction>(
                transaction => {
                    // An exception is logged and fails the transaction, so a caller awaiting it
                    // (for example a duplicate MarkWorkOngoing, or GetNextWorkFor before
                    // MarkWorkOngoing) gets it. Catching it keeps the block alive for later
                    // transactions.
                    try
                    {
                        this.ProcessTransaction(transaction, requestedWork, ongoingWork);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(e);
                        transaction.Fail(e);
                    }
                },
                dataflowOptions);

            // Logs every published list, including the initial empty one.
            this.PendingWorkChanged
                .Subscribe(serials => {
                    System.Console.WriteLine("Pending Work Changed. The following devices now have pending work: " + String.Join(",", serials));
                });
        }

        private void ProcessTransaction(ITransaction transaction, Dictionary<string, List<IWork>> requestedWork, List<string> ongoingWork)
        {
            // Serials with queued work, minus those marked ongoing; with work for A and B and B
            // ongoing, it yields only A. A new list is built on each call, so every published
            // value is a snapshot.
            Func<IEnumerable<string>> getAllSerials = () => {
                var serialsWithPendingWork = requestedWork.Keys.ToList();
                serialsWithPendingWork.RemoveAll(serial => ongoingWork.Any(s => s == serial));
                return serialsWithPendingWork;
            };

            if (transaction is AddTransaction addTransaction)
            {
                System.Console.WriteLine($"Work requested ({addTransaction.Work.Type}) for {addTransaction.Work.TrackerSerial}");

                // Creates the serial's list on its first request.
                if (!requestedWork.ContainsKey(addTransaction.Work.TrackerSerial))
                {
                    requestedWork[addTransaction.Work.TrackerSerial] = new List<IWork>();
                }

                var typesAllowingDupes = new List<WorkType> { WorkType.COMMAND_PASSTHROUGH, WorkType.DIAGNOSTIC_PASSTHROUGH };

                // Only one item of each type is kept per tracker, except passthrough types, which
                // may queue repeatedly. The pending list is published only when something was
                // really added. A duplicate ends at once, so no caller waits on it for ever.
                if (!requestedWork[addTransaction.Work.TrackerSerial].Any(w =>
                    w.Type == addTransaction.Work.Type && !typesAllowingDupes.Contains(w.Type)
                    ))
                {
                    // For example, a second INSTALL_TRACKER for the same serial is terminated and
                    // dropped, while two COMMAND_PASSTHROUGH items are both kept in arrival order.
                    requestedWork[addTransaction.Work.TrackerSerial].Add(addTransaction.Work);
                    this.pendingWorkChangedSubject.OnNext(getAllSerials());
                }
                else
                {
                    System.Console.WriteLine($"Deduping {addTransaction.Work.Type} work on {addTransaction.Work.TrackerSerial}");
                    // The rejected item is terminated rather than kept; Add still completes
                    // normally for the caller.
                    addTransaction.Work.Terminate();
                }


                addTransaction.Complete(new Object());
            }
            else if (transaction is RemoveTransaction removeTransaction)
            {
                // An unknown serial skips removal but still publishes and completes.
                if (requestedWork.ContainsKey(removeTransaction.SerialNumber))
                {
                    // Terminate the work before removal
                    foreach (var work in requestedWork[removeTransaction.SerialNumber].Where(removeTransaction.Predicate))
                    {
                        Console.WriteLine($"Removing work ({work.Type}) for {removeTransaction.SerialNumber}");
                        work.Terminate();
                    }

                    // The same predicate removes exactly the items terminated above. Dropping an
                    // emptied key keeps the serial out of later pending lists, and GetNextWorkFor
                    // returns null for it.
                    requestedWork[removeTransaction.SerialNumber].RemoveAll(removeTransaction.Predicate.Invoke);
                    if (requestedWork[removeTransaction.SerialNumber].Empty())
                    {
                        requestedWork.Remove(removeTransaction.SerialNumber);
                    }
                }
                this.pendingWorkChangedSubject.OnNext(getAllSerials());
                removeTransaction.Complete(new Object());
            }
            else if (transaction is RemoveAllTransaction removeAllTransaction)
            {
                // The emptied list is published, so subscribers no longer see the removed serials
                // as having pending work.
                EnumerableExtensions.DoForEach(requestedWork, pair =>
                {
                    Console.WriteLine($"Terminating {pair.Value.Count} work items for {pair.Key}");
                    pair.Value.DoForEach(w => w.Terminate());
                });
                // Ongoing marks survive the clear, so a serial still marked ongoing stays hidden
                // from pending lists until MarkWorkCeased.
                requestedWork.Clear();
                this.pendingWorkChangedSubject.OnNext(getAllSerials());
                removeAllTransaction.Complete(new Object());
            }
            else if (transaction is UpdateStateTransaction updateTransaction)
            {
                if (updateTransaction.Ongoing)
                {
                    // A second MarkWorkOngoing for the same serial throws here; the block's catch
                    // turns this into a failed transaction for that caller.
                    if (ongoingWork.Contains(updateTransaction.SerialNumber))
                        throw new System.ApplicationException("Attempted to mark work ongoing that is already ongoing");

                    // Marking a serial ongoing hides it from the pending list even though its work
                    // stays queued.
                    ongoingWork.Add(updateTransaction.SerialNumber);
                    System.Console.WriteLine("Work ongoing for " + updateTransaction.SerialNumber);
                }
                else
                {
                    // Ceasing a serial that was never marked is allowed and only republishes the
                    // list.
                    if (ongoingWork.Contains(updateTransaction.SerialNumber))
                        ongoingWork.Remove(updateTransaction.SerialNumber);
                    System.Console.WriteLine("All work ceased for " + updateTransaction.SerialNumber);
                }
                this.pendingWorkChangedSubject.OnNext(getAllSerials());
                updateTransaction.Complete(new Object());
            }
            else if (transaction is QuerySerialNumbersWithPendingWorkTransaction)
            {
                // Read-only query; nothing is published.
                var serials = getAllSerials();
                (transaction as QuerySerialNumbersWithPendingWorkTransaction).Complete(serials);
            }
            else if (transaction is GetWorkTransaction workTransaction)
            {
                // Requires that a worker has claimed the serial with MarkWorkOngoing first.
                if (ongoingWork.Contains(workTransaction.SerialNumber) == false)
                    throw new System.ApplicationException("Attempted to get work before marking trackers work as ongoing");

                if (requestedWork.ContainsKey(workTransaction.SerialNumber))
                {
                    // Returns the head item without removing it; the same item comes back until it
                    // is taken out through TerminateAndRemove.
                    var work = requestedWork[workTransaction.SerialNumber].FirstOrDefault();
                    workTransaction.Complete(work);
                }
                else
                {
                    // A serial with no queued work yields null.
                    workTransaction.Complete(null);
                }
            }
            else
            {
                // An unknown transaction type fails the transaction through the block's catch.
                throw new System.ApplicationException("Unrecognized transaction type sent to RequestedWork buffer");
            }
        }

        public async Task Add(IWork work)
        {
            var transaction = new AddTransaction(work);
            // SendAsync waits only for the block to accept the item; the second await waits until
            // the item has been processed.
            await this.transactionBuffer.SendAsync(transaction);
            await transaction.Completion();
        }

        public async Task<IEnumerable<string>> SerialNumbersWithPendingWork()
        {
            var transaction = new QuerySerialNumbersWithPendingWorkTransaction();
            await this.transactionBuffer.SendAsync(transaction);
            return await transaction.Completion();
        }

        public async Task TerminateAndRemove(string serialNumber, Func<IWork, bool> predicate = null)
        {
            // A null predicate selects every item for the serial.
            Func<IWork, bool> TerminateAll = _ => true;
            var transaction = new RemoveTransaction(
                predicate: predicate ?? TerminateAll,
                serialNumber: serialNumber
            );
            await this.transactionBuffer.SendAsync(transaction);
            await transaction.Completion();
        }

        public async Task TerminateAndRemoveAll()
        {
            var transaction = new RemoveAllTransaction();
            await this.transactionBuffer.SendAsync(transaction);
            await transaction.Completion();
        }

        public async Task MarkWorkOngoing(string serialNumber)
        {
            var transaction = new UpdateStateTransaction(serialNumber, true);
            await this.transactionBuffer.SendAsync(transaction);
            await transaction.Completion();
        }

        public async Task MarkWorkCeased(string serialNumber)
        {
            var transaction = new UpdateStateTransaction(serialNumber, false);
            await this.transactionBuffer.SendAsync(transaction);
            await transaction.Completion();
        }

        /// <summary>
        /// Requires MarkWorkOngoing for this serial first; otherwise the returned task faults.
        /// </summary>
        public async Task<IWork> GetNextWorkFor(string serialNumber)
        {
            var transaction = new GetWorkTransaction(serialNumber);
            await this.transactionBuffer.SendAsync(transaction);
            return await transaction.Completion();
        }
    }
}
