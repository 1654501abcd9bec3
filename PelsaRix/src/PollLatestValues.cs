/*
 * Reads a tracker's latest values once, stores the firmware version if the device reports a
 * different one, then reads again every two seconds until cancelled. Every read goes through the
 * transact delegate passed in by the caller, and each response is published on Results. A fixed
 * "Polling" status is published on StatusChanges before the first read and before each later one.
 * ProcessWork never returns normally; it ends only when an exception, such as cancellation,
 * escapes the loop.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Dalrador.SemVer;

namespace PelsaRix
{
    public class PollLatestValues : IWorkDefinition<ReadLatestResponse,Object>
    {
        Subject<ReadLatestResponse> results;
        private BatteryTracker tracker;
        private readonly OrgModelRepositories orgModelRepos;
        private readonly OrgSyncRepository orgSyncRepo;

        public BatteryTrackerCommandFactory CommandFactory { get; private set; }
        public IObservable<ReadLatestResponse> Results { get; private set; }

        public WorkType Type { get { return WorkType.POLL_LATEST_VALUES; } }

        public IObservable<WorkStatus> StatusChanges 
        {
            get { return statusChangesSubject.AsObservable();} 
        }

        private Subject<WorkStatus> statusChangesSubject = new Subject<WorkStatus>();

        public PollLatestValues (
            BatteryTrackerCommandFactory commandFactory,
            BatteryTracker tracker,
            OrgModelRepositories orgModelRepos,
            OrgSyncRepository orgSyncRepo)
        {
            this.orgSyncRepo = orgSyncRepo;
            this.orgModelRepos = orgModelRepos;
            CommandFactory = commandFactory;
            this.tracker = tracker;
            results = new Subject<ReadLatestResponse>();
            Results = results.AsObservable();
        }

        public Task<Object> GetUpdatedState(Object currentState, BatteryTrackerBLE trackerBle)
        {
            // Ignores both arguments and always returns a new empty object.
            return Task.FromResult(new Object());
        }

        public async Task ProcessWork(object state, BatteryTrackerBLE trackerBle, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            updateStatus();
            var response = await transact(CommandFactory.ReadLatest(trackerBle.LastFirmwareVersion), cancellationToken);
            // The "as" cast means subscribers receive null if the response is not a
            // ReadLatestResponse.
            results.OnNext(response as ReadLatestResponse);

            // Compares the version last seen over BLE with the stored version string; on a
            // mismatch the record is overwritten, saved locally and queued for sync.
            if (trackerBle.LastFirmwareVersion != SemanticVersion.Parse(tracker.FirmwareVersion))
            {
                tracker.FirmwareVersion = trackerBle.CurrentFirmwareVersionString;

                await orgModelRepos.BatteryTrackerRepository.InsertOrReplace(tracker);
                await orgSyncRepo.QueueSaveModels(new[] { tracker });
            }

            // The loop has no exit condition; ThrowIfCancellationRequested or the cancellable
            // Delay throws OperationCanceledException once the token is cancelled.
            while (true)
            {
                updateStatus();

                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(TimeSpan.FromSeconds(2),cancellationToken);
                response = await transact(CommandFactory.ReadLatest(trackerBle.LastFirmwareVersion), cancellationToken);
                results.OnNext(response as ReadLatestResponse);
            }
        }

        void updateStatus()
        {
            // Publishes the same fixed status object each time.
            statusChangesSubject.OnNext(new WorkStatus(Type,"Polling", 0, 1, 0));
        }
    }
}
