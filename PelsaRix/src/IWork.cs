/*
 * Unit of work tied to one tracker serial and organization id. ProcessWork receives a transact
 * delegate that sends a BatteryTrackerCommand under a token and awaits a Response. Status changes
 * are observable, and Terminate ends the work.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix {
    public interface IWork {

        Task PrepareForStartOrResume(BatteryTrackerBLE tracker);
        Task ProcessWork(BatteryTrackerBLE tracker, CancellationToken cancellationToken, AppStateHolder appStateHolder, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact);
        string TrackerSerial { get; }
        string CreatedUnderOrgId { get; }
        void Terminate();
        bool IsOfType(WorkType workDefinitionType);
        WorkType Type { get; }
        IObservable<WorkStatus> StatusChanges { get; }
    }
}
