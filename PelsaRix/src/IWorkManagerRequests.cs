/*
 * Async requests to add an IWork, or to stop all work or one type of work for a serial.
 */
using System.Reactive;
using System.Threading.Tasks;

namespace PelsaRix {
    public interface IWorkManagerRequests {
        Task RequestWork(IWork work);
        Task RequestStopAllWork(string serial);
        Task RequestStopWork(WorkType workType, string serial);
    }
}
