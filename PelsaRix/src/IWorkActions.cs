/*
 * One async step that may cancel running work, given app state, the worker limit, the master
 * cancellation source, worker tasks and the registrar.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    public interface IWorkActions
    {
        Task CancelWorkIfNecessary(AppState currentAppState, int maxWorkers, CancellationTokenSource masterCancellationTokenSource, List<Task> workerTasks, IWorkRegistrar<string> workRegistrar);
    }
}
