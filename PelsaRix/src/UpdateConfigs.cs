/*
 * Writes the current configuration commands to a connected tracker through a transaction callback,
 * then records the change and moves the tracker onto the latest configuration id. GetUpdatedState
 * builds a command queue once, from the tracker's stored configuration id, and hands back an
 * existing state unchanged, so resumed work continues with whatever commands remain. ProcessWork
 * may first zero the accelerometer, then drains the queue, logs a thresholds-update maintenance
 * event, and finally saves the tracker locally and queues it for upload.
 */
using System;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class UpdateConfigs : IWorkDefinition<BatteryTracker, UpdateConfigsState>
    {
        public BatteryTrackerCommandFactory CommandFactory { get; private set; }
        public BatteryTrackerConfigurationRepository ConfigRepo { get; }
        public OrgSyncRepository OrgSyncRepo { get; }
        public OrgModelRepositories OrgModelRepos { get; }
        public ScheduledMaintenanceTaskService ScheduleService { get; }
        public WorkType Type { get { return WorkType.CONFIGURE; } }
        public IObservable<WorkStatus> StatusChanges => statusChangesSubject.AsObservable();
        public IObservable<BatteryTracker> Results => resultsSubject;

        public Subject<BatteryTracker> resultsSubject = new Subject<BatteryTracker>();
        Subject<WorkStatus> statusChangesSubject = new Subject<WorkStatus>();

        public UpdateConfigs(BatteryTrackerCommandFactory commandFactory, BatteryTrackerConfigurationRepository configRepo,
            OrgModelRepositories orgModelRepos, OrgSyncRepository orgSyncRepo, ScheduledMaintenanceTaskService scheduleService)
        {
            CommandFactory = commandFactory;
            ConfigRepo = configRepo;
            OrgSyncRepo = orgSyncRepo;
            ScheduleService = scheduleService;
            OrgModelRepos = orgModelRepos;
        }

        public async Task<UpdateConfigsState> GetUpdatedState(UpdateConfigsState currentState, BatteryTrackerBLE trackerBle)
        {
            var tracker = await OrgModelRepos.BatteryTrackerRepository.FindBySerial(trackerBle.BroadcastSerialNumber, false);

            // Only a fresh run computes commands; a saved state keeps its partly drained queue
            // rather than rebuilding it.
            if (currentState == null)
            {
                var state = new UpdateConfigsState();
                state.ConfigCommandsToSend = await BatteryTrackerConfigurationHelper.GetConfigurationCommands(CommandFactory, ConfigRepo, tracker.BatteryTrackerConfigurationId);

                return state;
            }

            return currentState;
        }

        public async Task ProcessWork(UpdateConfigsState state, BatteryTrackerBLE trackerBle, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            var tracker = await OrgModelRepos.BatteryTrackerRepository.FindBySerial(trackerBle.BroadcastSerialNumber, false);

            Console.WriteLine("Updating config id for tracker " + tracker.Serial + ". Current config ID: " + tracker.BatteryTrackerConfigurationId); 

            // Zero the accelerometer angle first if needed, as on some firmware versions this causes the accel threshold to be overwritten
            // to allow sending of shock events on connect. Therefore, this MUST be done before we write the threshold parameters, so they
            // are not overwritten.
            if (state.AccelerometerZeroRequired)
            {
                var zeroAccelCmd = CommandFactory.ZeroAccelerometerAngle();
                var zeroResult = await transact.Invoke(zeroAccelCmd, cancellationToken);
                if (!zeroResult.WasSuccessful)
                {
                    throw new WorkCannotContinueException(zeroAccelCmd.Name + " was not successful.");
                }
                // The flag is cleared only after success, so a failed or cancelled zeroing is sent
                // again when the same state is resumed.
                state.AccelerometerZeroRequired = false;
            }

            while (!state.ConfigCommandsToSend.Empty())
            {
                // The command is peeked before the transaction and dequeued only after success. If
                // a write fails or throws, that command stays at the head and is sent first when
                // the state is resumed, while commands already written are not repeated. For
                // example, with three commands and a failure on the second, the resumed queue
                // holds the second and the third.
                var cmd = state.ConfigCommandsToSend.Peek();
                var result = await transact(cmd, cancellationToken);
                if (!result.WasSuccessful)
                {
                    throw new WorkCannotContinueException("WriteParameter " + cmd.Name + " was not successful.");
                }

                state.ConfigCommandsToSend.Dequeue();
            };

            Console.WriteLine("Finished writing config commands");
            // MAINT-4737: create an event to record that we updated thresholds on the device
            var thresholdEvent = await OrgModelRepos.MaintenanceEventRepository.CreateExceptionThresholdsUpdateEvent(tracker.BatteryId);

            Console.WriteLine("Created ExceptionThresholdsUpdateEvent");
            // Update the config id
            var latestConfigId = (await OrgModelRepos.BatteryTrackerConfigurationRepository.FindLatestOrDefaultConfiguration()).Id;
            tracker.BatteryTrackerConfigurationId = latestConfigId;

            Console.WriteLine("Tracker " + tracker.Serial + " now has config ID " + tracker.BatteryTrackerConfigurationId);

            // Insert locally then upload the model update
            await OrgModelRepos.BatteryTrackerRepository.InsertOrReplace(tracker);
            // Saving locally before queueing means the local copy holds the new id whether or not
            // the upload has run yet.
            await OrgSyncRepo.QueueSaveModels(new[] { tracker });
        }
    }
}
