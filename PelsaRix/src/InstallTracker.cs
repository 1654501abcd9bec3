/*
 * Installs a tracker on a battery over BLE as a unit of work that can be resumed. GetUpdatedState
 * builds the state once, filling a queue of configuration commands for a tracker with no prior
 * configuration, and returns any existing state unchanged, so a retried ProcessWork picks up where
 * it stopped. ProcessWork sends clock and accelerometer commands, reads read-only parameters into
 * the tracker model, and drains the command queue while reporting progress on StatusChanges. It
 * then persists the tracker, records maintenance events and schedules the battery for sync. The
 * finished tracker is emitted on Results, which then completes; a battery that already has a
 * tracker ends Results with an error instead.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// Progress for one install, kept across retries; both flags start true, so a fresh state
    /// performs both one-off device steps.
    /// </summary>
    public class InstallTrackerState
    {
        /// <summary>
        /// Configuration commands still to send; the head is removed only after its transaction
        /// returns.
        /// </summary>
        public Queue<BatteryTrackerCommand> ConfigCommandsToSend;
        /// <summary>
        /// Count of configuration commands processed, including ones the device rejected; used as
        /// the progress numerator.
        /// </summary>
        public int CompletedUnits;
        public Boolean RTCUpdateRequired = true;
        public Boolean AccelerometerZeroRequired = true;
    }

    public class InstallTracker : IWorkDefinition<BatteryTracker, InstallTrackerState>
    {
        private readonly BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo;
        /// <summary>
        /// Private source behind Results; on success it receives one tracker and then completion,
        /// or an error when the battery already has a tracker.
        /// </summary>
        private Subject<BatteryTracker> results;
        private readonly OrgModelRepositories orgModelRepos;
        private readonly OrgSyncRepository orgSyncRepo;
        private readonly string batteryId;
        private readonly ScheduledMaintenanceTaskService scheduleService;

        public BatteryTrackerCommandFactory CommandFactory { get; private set; }
        public IObservable<BatteryTracker> Results { get; private set; }

        public WorkType Type { get { return WorkType.INSTALL_TRACKER; } }
        public IObservable<WorkStatus> StatusChanges { get { return this.statusChangesSubject.AsObservable(); } }
        private Subject<WorkStatus> statusChangesSubject = new Subject<WorkStatus>();

        public InstallTracker(
            string batteryId,
            BatteryTrackerCommandFactory commandFactory,
            BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo,
            OrgModelRepositories orgModelRepos,
            OrgSyncRepository orgSyncRepo,
            ScheduledMaintenanceTaskService scheduleService)
        {
            this.scheduleService = scheduleService;
            this.batteryId = batteryId;
            this.orgSyncRepo = orgSyncRepo;
            this.orgModelRepos = orgModelRepos;
            this.batteryTrackerConfigurationRepo = batteryTrackerConfigurationRepo;
            this.CommandFactory = commandFactory;

            this.results = new Subject<BatteryTracker>();
            this.Results = this.results.AsObservable();
        }

        public async Task<InstallTrackerState> GetUpdatedState(InstallTrackerState currentState, BatteryTrackerBLE trackerBle)
        {
            if (currentState == null)
            {
                var state = new InstallTrackerState();
                // Null as the prior tracker makes the helper build commands for a tracker with no
                // earlier configuration.
                state.ConfigCommandsToSend = await BatteryTrackerConfigurationHelper.GetConfigurationCommands(
                    this.CommandFactory,
                    this.batteryTrackerConfigurationRepo,
                    null // No prior tracker
                    );
                return state;
            }
            else
            {
                return currentState;
            }
        }

        public async Task ProcessWork(InstallTrackerState state, BatteryTrackerBLE trackerBle, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            var throwIfNotSuccessful = new Action<Response>(response =>
            {
                if (!response.WasSuccessful)
                    throw new System.ApplicationException("Install Failed");
            });

            // Initial progress report before any device traffic, with one step in total.
            this.statusChangesSubject.OnNext(new WorkStatus(this.Type, "Updating Device Clock", 0, 1, 0));

            // Pull configuration and build initial tracker model

            BatteryTracker tracker = await this.GetOrCreateTrackerBySerial(trackerBle.BroadcastSerialNumber);

            // Checked after the tracker model is loaded but before any command reaches the device,
            // so a battery that already has a tracker is left untouched. Erroring Results before
            // throwing lets both observers and the awaiting caller see the failure.
            if (await this.orgModelRepos.BatteryTrackerRepository.FindByBatteryId(this.batteryId) != null)
            {
                var ex = new BatteryAlreadyHasTrackerException();
                this.results.OnError(ex);
                throw ex;
            }

            // Update RTC
            if (state.RTCUpdateRequired == true)
            {
                var rtcCommand = this.CommandFactory.UpdateRtc();
                // The flag is cleared before the command is sent, so a state reused after a failed
                // or cancelled RTC update skips this step; the accelerometer flag below is cleared
                // only after a successful response.
                state.RTCUpdateRequired = false;
                var rtcResponse = await transact(rtcCommand, cancellationToken);
                // Clock and accelerometer failures throw and stop the install, unlike the
                // configuration writes below.
                throwIfNotSuccessful(rtcResponse);
            }

            // Zero Accelerometer Angle
            if (state.AccelerometerZeroRequired == true)
            {
                var accelZeroCommand = this.CommandFactory.ZeroAccelerometerAngle();
                var accelZeroResponse = await transact(accelZeroCommand, cancellationToken);
                throwIfNotSuccessful(accelZeroResponse);
                state.AccelerometerZeroRequired = false;
            }

            // Each read-only parameter is read from the device and copied onto the tracker through
            // reflection, using the BatteryTrackerRecord property named by that parameter's info.
            foreach (var parameterId in BatteryTrackerConfigurationRepository.ReadOnlyConfigParams)
            {
                var readCommand = this.CommandFactory.ReadParameter((byte)parameterId);
                var readResponse = await transact(readCommand, cancellationToken) as ReadParameterResponse;

                var parameterInfo = BatteryTrackerConfigurationRepository.ParameterInfoForId((byte)parameterId);
                typeof(BatteryTrackerRecord).GetProperty(parameterInfo.ParameterName).SetValue(
                    tracker,
                    readResponse.Value);
            }

            while (state.ConfigCommandsToSend.Empty() == false)
            {
                // Peek rather than Dequeue: if transact throws or is cancelled, the command stays
                // at the head and is resent when ProcessWork runs again with this state.
                var cmd = state.ConfigCommandsToSend.Peek();
                // Write updated configuration based on tracker version and type
                var response = await transact(cmd, cancellationToken);
                // A rejected write is only logged; the command is still dequeued and counted, so
                // one bad parameter does not block the rest.
                if (response.WasSuccessful == false)
                {
                    System.Console.WriteLine($"Failed to write config param {cmd.Name} to device. Skipping to next param.");
                }
                state.ConfigCommandsToSend.Dequeue();
                state.CompletedUnits ++;
                // The total is recomputed as remaining plus completed; with 3 done and 2 still
                // queued, it reports 3 of 5.
                this.statusChangesSubject.OnNext(new WorkStatus(
                    this.Type,
                    "Updating Device Configuration",
                    state.CompletedUnits,
                    state.ConfigCommandsToSend.Count + state.CompletedUnits,
                    0));
            }

            System.Console.WriteLine("Finished writing config commands");

            // Always write exception thresholds at tracker install
            // So that even if a tracker was previously installed,
            // this battery will receive new exception thresholds
            await this.orgModelRepos.MaintenanceEventRepository.CreateExceptionThresholdsUpdateEvent(this.batteryId);
            // Links the tracker to the newest stored configuration; with none stored, any
            // configuration id already on a reused record is kept.
            var config = await this.batteryTrackerConfigurationRepo.FindLatest();
            if (config != null)
            {
                tracker.BatteryTrackerConfigurationId = config.Id;
            }
            System.Console.WriteLine("Created ExceptionThresholdsUpdateEvent");

            // Identity and BLE-reported values overwrite whatever a reused record held; the
            // advertised event index is cast to int.
            tracker.BatteryId = this.batteryId;
            tracker.FirmwareVersion = trackerBle.CurrentFirmwareVersionString;
            tracker.Serial = trackerBle.BroadcastSerialNumber;
            tracker.LastSeenExceptionIndex = (int)trackerBle.LastAdvertisement.CurrentEventIndex;

            // The tracker is queued for remote sync before the local insert; the install event and
            // the sync schedule follow, and Results is signalled only after all of them succeed.
            await this.orgSyncRepo.QueueSaveModels(new BatteryTracker[] { tracker });
            await this.orgModelRepos.BatteryTrackerRepository.InsertOrReplace(tracker);
            await this.orgModelRepos.MaintenanceEventRepository.CreateInstallTrackerEvent(this.batteryId);

            await this.scheduleService.AddBatteryToSyncSchedule(this.batteryId);

            System.Console.WriteLine("Battery Install Finished!");
            // OnNext followed by OnCompleted means Results yields exactly one tracker per
            // successful run.
            this.results.OnNext(tracker);
            this.results.OnCompleted();
        }

        /// <summary>
        /// Reuses the stored record for this serial, searched with overrideDeletes set, so a
        /// reinstalled tracker keeps its Id; otherwise a new record gets a random GUID string as
        /// its Id.
        /// </summary>
        private async Task<BatteryTracker> GetOrCreateTrackerBySerial(string serial)
        {
            var tracker = await this.orgModelRepos.BatteryTrackerRepository.FindBySerial(serial, overrideDeletes: true);
            if (tracker == null)
            {
                tracker = new BatteryTracker();
                tracker.Id = Guid.NewGuid().ToString();
                tracker.Serial = serial;
            }
            return tracker;
        }
    }
}
