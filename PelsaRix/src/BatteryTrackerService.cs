/*
 * Exposes battery-tracker operations to a web layer through methods marked WebCallback (one
 * awaited answer) or WebEvent (a returned stream). Most operations look a tracker up by id to get
 * its serial, wrap a command definition in a Work keyed by that serial and the latest organization
 * id, and hand it to the work manager. Depending on the operation, the result is either the work's
 * result stream or its last result. Several operations also ask the manager to stop the tracker's
 * polling work, or all of its work, before or after queuing their own. Read-progress updates reach
 * GetReadDataStatus only through a private subject that StopPollingAndReadEventLog feeds. The Diag
 * region sends UART command lists through DiagPassthrough and single tracker commands through
 * CommandPassthrough, and reduces each result to a bool or one typed response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using PelsaRix.Work;
using Plugin.BLE.Abstractions.Contracts;

namespace PelsaRix
{
    /// <summary>
    /// Marks the class as one whose WebCallback and WebEvent methods are offered to the web side.
    /// </summary>
    [HasWebCallbacks]
    public class BatteryTrackerService : ServiceBase
    {
        //See Raptor Discovery Service BLE Message Spec

        public const string RaptorDiscoveryServiceUuid = "A5700001-3CA6-4D92-A3ED-1BEFE9C8FB94";

        /// <summary>
        /// Both schedulers start as Scheduler.Default and are never reassigned in this class; they
        /// are exposed read-only below.
        /// </summary>
        private IScheduler pollingScheduler = Scheduler.Default;
        private IScheduler scanningScheduler = Scheduler.Default;

        public IScheduler PollingScheduler => pollingScheduler;
        public IScheduler ScanningScheduler => scanningScheduler;

        private readonly IWorkManagerRequests workManager;
        private readonly ConnectionOverseer connectionOverseer;

        private readonly BatteryTrackerStatusInterpreter batteryTrackerStatusInterpreter;
        private readonly BatteryReadingProcessorFactory batteryReadingProcessorFactory;

        private System.Reactive.Disposables.CompositeDisposable disposables =
            new System.Reactive.Disposables.CompositeDisposable();

        private System.Reactive.Disposables.CompositeDisposable trackerAdvertisementUpdates =
            new System.Reactive.Disposables.CompositeDisposable();

        /// <summary>
        /// A plain Subject keeps no history, so a subscriber receives only values published after
        /// it subscribes.
        /// </summary>
        private Subject<CriticalReadings> trackerDidSyncSubject = new Subject<CriticalReadings>();
        private Subject<TrackerToSync> trackerWillSyncSubject = new Subject<TrackerToSync>();
        /// <summary>
        /// StopPollingAndReadEventLog publishes read progress here and GetReadDataStatus filters it
        /// per tracker, so a progress listener must subscribe before the read starts to see every
        /// update.
        /// </summary>
        private Subject<BatteryTrackerReadDataStatus> trackerReadDataStatusSubject = new Subject<BatteryTrackerReadDataStatus>();

        public IObservable<CriticalReadings> TrackerDidSyncStream => trackerDidSyncSubject;
        public IObservable<TrackerToSync> TrackerWillSyncStream => trackerWillSyncSubject;

        private BatteryTrackerRepository batteryTrackerRepo { get; }
        private BatteryReadingRepository batteryReadingRepo { get; }
        private BatteryTrackerCommandFactory commandFactory { get; }
        private BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo { get; }
        private BatteryTrackerUartDiagService uartService { get; }
        private ScheduledMaintenanceTaskService scheduleService { get; }
        private BatteryTrackerFirmwareRepository batteryTrackerFirmwareRepo { get; }
        private BatteryExceptionRepository batteryExceptionRepo { get; }
        private LocalExceptionRepository localExceptionRepo { get; }
        private MaintenanceEventRepository maintenanceEventRepo { get; }
        /// <summary>
        /// Resolved again on each access from the current organization handle. Yields null if there
        /// is no current handle or it has no model repositories. The cast throws if
        /// ModelRepositories is some other type.
        /// </summary>
        private OrgBatteryRepository batteryRepo
        {
            get { return ((OrgModelRepositories)this.OrganizationHandlesRepository.FindCurrent()?.ModelRepositories)?.BatteryRepository;  }
        }
        private IAdapter adapter { get; }

        /// <summary>
        /// True whenever a current organization id is set, even if FindCurrent would not return a
        /// handle for it.
        /// </summary>
        private bool HasCurrentOrganization => this.OrganizationHandlesRepository.CurrentId != null;

        UserRepository userRepo;
        OrganizationRepository orgRepo;
        private ICrashReporter crashReporter;

        /// <summary>
        /// appStateHolder, orgHandles, userHandles and logger go only to ServiceBase; every other
        /// dependency is kept in a field or property of this class.
        /// </summary>
        public BatteryTrackerService(BatteryTrackerRepository batteryTrackerRepo,
            BatteryReadingRepository batteryReadingRepo,
            BatteryTrackerCommandFactory commandFactory,
            BatteryTrackerConfigurationRepository batteryTrackerConfigurationRepo,
            ConnectionOverseer connectionOverseer,
            IWorkManagerRequests workManager,
            ICrashReporter crashReporter,
            LocalExceptionRepository localExceptionRepo,
            MaintenanceEventRepository maintenanceEventRepo,
            BatteryTrackerUartDiagService uartService,
            ScheduledMaintenanceTaskService scheduleService,
            BatteryTrackerFirmwareRepository batteryTrackerFirmwareRepo,
            BatteryExceptionRepository batteryExceptionRepo,
            BatteryTrackerStatusInterpreter batteryTrackerStatusInterpreter,
            IAdapter adapter,
            UserHandlesRepository userHandles,
            AppStateHolder appStateHolder,
            ILogPrinter logger,
            UserRepository userRepo,
            OrganizationRepository orgRepo,
            BatteryReadingProcessorFactory batteryReadingProcessorFactory,
            OrganizationHandlesRepository orgHandles
        ) : base(appStateHolder, orgHandles, userHandles, logger)
        {
            this.batteryReadingProcessorFactory = batteryReadingProcessorFactory;
            this.batteryTrackerStatusInterpreter = batteryTrackerStatusInterpreter;
            this.workManager = workManager;
            this.batteryTrackerRepo = batteryTrackerRepo;
            this.batteryReadingRepo = batteryReadingRepo;
            this.batteryTrackerFirmwareRepo = batteryTrackerFirmwareRepo;
            this.batteryTrackerConfigurationRepo = batteryTrackerConfigurationRepo;
            this.batteryExceptionRepo = batteryExceptionRepo;
            this.connectionOverseer = connectionOverseer;
            this.localExceptionRepo = localExceptionRepo;
            this.maintenanceEventRepo = maintenanceEventRepo;
            this.commandFactory = commandFactory;
            this.uartService = uartService;
            this.scheduleService = scheduleService;
            this.adapter = adapter;
            this.userRepo = userRepo;
            this.orgRepo = orgRepo;
            this.crashReporter = crashReporter;
        }

        /// <summary>
        /// Expects trackerId to resolve to a tracker, because tracker.Serial is read without a null
        /// check. Any earlier polling work for the serial is asked to stop, and that request is
        /// awaited, before the new poll is requested.
        /// </summary>
        [WebEvent]
        public async Task<IObservable<ReadLatestResponse>> PollLatestValues(string trackerId, int intervalInSeconds)
        {
            var tracker = await batteryTrackerRepo.FindById(trackerId);
            
            var commandWorkDef = new PollLatestValues(commandFactory, tracker, this.OrgModelRepositories, this.OrgSyncRepository);
            var pollLatestSequence = new Work<ReadLatestResponse, object>(commandWorkDef, tracker.Serial, this.AppStateHolder.LatestOrganizationId);

            await workManager.RequestStopWork(WorkType.POLL_LATEST_VALUES, tracker.Serial);
            await workManager.RequestWork(pollLatestSequence);

            // The returned stream stops the polling work when the subscriber unsubscribes, so the
            // tracker is not left polling after the web side stops listening. A work that has
            // ended (a newer poll of this tracker stopped it) stops nothing, so the newer poll
            // keeps running.
            var ended = false;
            // Do sets ended when the work completes or fails. Finally runs on completion, on error
            // and on unsubscribe, so only an unsubscribe before the work ends reaches the stop
            // request. That stop task is not awaited, because Finally takes a synchronous action.
            // ended is captured once per call, so it is shared by every subscriber of the returned
            // stream.
            return pollLatestSequence.ResultObservable.Do(_ => { }, _ => ended = true, () => ended = true).Finally(() =>
            {
                if (!ended)
                {
                    workManager.RequestStopWork(WorkType.POLL_LATEST_VALUES, tracker.Serial);
                }
            });
        }

        /// <summary>
        /// Returns an empty object because a web callback must give the caller some value; the
        /// overseer call is awaited first, so a failure there reaches the caller.
        /// </summary>
        [WebCallback]
        public async Task<object> SetFocusedTracker(string trackerSerial)
        {
            await connectionOverseer.SetFocusedTracker(trackerSerial);
            return new object();
        }

        [WebCallback]
        public async Task<object> ClearFocusedTracker()
        {
            await connectionOverseer.ClearFocusedTracker();
            return new object();
        }

        /// <summary>
        /// Contains no await; the interpreter's stream is returned at once inside a completed task.
        /// </summary>
        [WebEvent]
        public async Task<IObservable<BatteryTrackerStatus>> BatteryTrackerStatusUpdates(string serial)
        {
            return batteryTrackerStatusInterpreter.StatusForTracker(serial);
        }

        [WebEvent]
        public async Task<IObservable<Dictionary<string, EquipmentListStatus>>> BatteryTrackerStatusUpdatesAll()
        {
            // Debug labels this stream "StatusForTrackers"; the values pass through unchanged.
            return batteryTrackerStatusInterpreter.StatusForTrackers().Debug("StatusForTrackers");
        }

        [WebEvent]
        public async Task<IObservable<string>> OnDisconnect(IEnumerable<string> trackerIds)
        {
            // Every id is resolved to its serial at once with Task.WhenAll, and only once, when
            // the stream is requested; a tracker that changes serial later is not tracked.
            var requestedSerialNumbers = await Task.WhenAll(trackerIds.Select(async (id) => {
                var tracker = await batteryTrackerRepo.FindById(id);
                return new { Id = id, Serial = tracker.Serial };
            })); 

            // Disconnect serials are mapped back to the caller's ids. For example, ids a and b
            // with serials S1 and S2: a disconnect of S2 emits b, and a disconnect of S3 is
            // dropped. If two ids share a serial, only the first is emitted.
            return connectionOverseer.DeviceDisconnectedStream()
                .Where(serial => requestedSerialNumbers.Any(pair => pair.Serial == serial))
                .Select(serial => requestedSerialNumbers.First(pair => pair.Serial == serial).Id)
                .Do(s => {
                    Console.WriteLine($"Sending device disconnected ({s}) to ember");
                });
        }

        [WebEvent]
        public async Task<IObservable<UpdateFirmwareResult>> UpdateFirmwareWithProgress(string trackerId)
        {
            // Like PollLatestValues, this expects the id to resolve to a tracker.
            var tracker = await batteryTrackerRepo.FindById(trackerId);

            var commandWorkDef = new UpdateFirmware(this.AppStateHolder, commandFactory, 
                batteryTrackerFirmwareRepo, this.OrgModelRepositories, this.OrgSyncRepository, tracker);
            
            var work = new Work<UpdateFirmwareResult, UpdateFirmwareState>(commandWorkDef, tracker.Serial, this.AppStateHolder.LatestOrganizationId);
            await workManager.RequestWork(work);

            // Here the stop of polling is requested after the firmware work is queued, the reverse
            // of the order PollLatestValues uses.
            await workManager.RequestStopWork(WorkType.POLL_LATEST_VALUES, tracker.Serial);
      

            // The raw result stream is returned, so unsubscribing does not ask the manager to stop
            // the firmware work; StopUpdatingFirmware does that.
            return work.ResultObservable;
        }

        [WebEvent]
        public async Task<IObservable<BatteryTrackerReadDataStatus>> GetReadDataStatus(string trackerId)
        {
            // Fed by StopPollingAndReadEventLog. Only status updates whose TrackerId matches the
            // requested id are passed on.
            return trackerReadDataStatusSubject.AsObservable().Where(update => update.TrackerId == trackerId);
        }

        [WebCallback]
        public async Task<bool> StopInstallingTracker(string trackerSerial)
        {
            // A null or empty serial throws before any work request is made.
            if (trackerSerial == null || trackerSerial.Equals(string.Empty))
            {
                throw new ApplicationException("Attempted to stop install but didn't specify tracker serial number.");
            }
            await workManager.RequestStopWork(WorkType.INSTALL_TRACKER, trackerSerial);
            // Returns true once the stop request completes.
            return true;
        }

        [WebCallback]
        public async Task<bool> ShouldShowExceptionsButton()
        {
            // The two queries run one after the other; the button shows if either is true.
            var hasTrackers = await batteryTrackerRepo.HasInstalledTrackers();
            var hasVisibleExceptions = await batteryExceptionRepo.HasVisibleExceptions();

            return (hasTrackers || hasVisibleExceptions);
        }

        /// <summary>
        /// Result of InstallTracker: the installed tracker and whether it is now the only tracker
        /// in the repository.
        /// </summary>
        public class TrackerInstallResult
        {
            public bool IsFirstTracker { get; set; }
            public BatteryTracker Tracker { get; set; }
        }
        /// <summary>
        /// All work for the serial is stopped before the install is queued, and the install result
        /// is awaited before trackers are counted.
        /// </summary>
        [WebCallback]
        public async Task<TrackerInstallResult> InstallTracker(string batteryId, string trackerSerial)
        {
            var command = new InstallTracker(batteryId, commandFactory,
                batteryTrackerConfigurationRepo, this.OrgModelRepositories, this.OrgSyncRepository, scheduleService);

            var work = new Work<BatteryTracker, InstallTrackerState>(command, trackerSerial, this.AppStateHolder.LatestOrganizationId);

            await workManager.RequestStopAllWork(trackerSerial);
            await workManager.RequestWork(work);

            var result = await work.ResultObservableLastOrNothing();
            var trackers = await batteryTrackerRepo.FindAll();
            // The count is taken after the install finishes. For example, one tracker in total
            // gives true and three give false, even if the new one was installed over an earlier
            // record.
            var isFirstTracker = trackers.Count() == 1;

            return new TrackerInstallResult()
            {
                IsFirstTracker = isFirstTracker,
                Tracker = result
            };
        }

        /// <summary>
        /// Expects trackerId to resolve to a tracker. The batteryId argument, not the tracker's old
        /// BatteryId, is used for the event and the schedule change.
        /// </summary>
        [WebCallback]
        public async Task<bool> UninstallTracker(string trackerId, string batteryId)
        {
            var tracker = await batteryTrackerRepo.FindById(trackerId);

            // All of the tracker's work is stopped before its battery link is cleared.
            await workManager.RequestStopAllWork(tracker.Serial);

            tracker.BatteryId = null;
            // The unlinked tracker is queued for sync and then written locally; both run before
            // the uninstall event is created.
            await this.OrgSyncRepository.QueueSaveModels(new[] { tracker });
            await this.OrgModelRepositories.BatteryTrackerRepository.InsertOrReplace(tracker);

            await this.OrgModelRepositories.MaintenanceEventRepository.CreateUninstallTrackerEvent(batteryId);

            await scheduleService.RemoveBatteryFromSyncSchedule(batteryId);

            return true;
        }

        /// <summary>
        /// Returns null and logs when the id resolves to no tracker.
        /// </summary>
        [WebCallback]
        public async Task<ReadEventLogStatus> StopPollingAndReadEventLog(string trackerId)
        {
            var tracker = await batteryTrackerRepo.FindById(trackerId);

            if (tracker == null)
            {
                Console.WriteLine("Couldn't find tracker with id {0} in the battery tracker repository", trackerId);
                return null;
            }

            var commandWorkDef = new ReadEventLog(tracker, commandFactory,
                batteryTrackerConfigurationRepo, this.OrgModelRepositories, this.AppStateHolder, this.OrgSyncRepository, batteryReadingProcessorFactory);

            var work = new Work<ReadEventLogStatus, ReadEventLogState>(commandWorkDef, tracker.Serial, this.AppStateHolder.LatestOrganizationId);

            // The progress of reading the events is what GetReadDataStatus reports.
            BatteryTrackerReadDataStatus readDataStatus = null;
            // The subscription is made before the work is requested so that no early status is
            // missed. Only statuses in the ReadingEventsText stage are passed on.
            var readDataStatusSubscription = work.StatusChanges
                .Where(status => status.CurrentStage == ReadEventLog.ReadingEventsText)
                .Subscribe(status =>
                {
                    // The status object is created from the first matching status and then reused,
                    // so TotalUnits stays fixed. For example, a first status with TotalUnits 40
                    // creates it, and a later CompletedUnits of 10 updates the same instance,
                    // which is published again.
                    readDataStatus = readDataStatus ?? new BatteryTrackerReadDataStatus(trackerId, status.TotalUnits);
                    readDataStatus.UpdateFor(status.CompletedUnits);
                    trackerReadDataStatusSubject.OnNext(readDataStatus);
                });
            await workManager.RequestWork(work);

            // Polling for the serial is asked to stop only after the read work is requested.
            await workManager.RequestStopWork(WorkType.POLL_LATEST_VALUES, tracker.Serial);

            //Last will end up being the completed read event log
            using (readDataStatusSubscription)
            {
                // Leaving the using block disposes the progress subscription, whether the await
                // returns or throws.
                return await work.ResultObservableLastOrNothing();
            }
        }

        [WebCallback]
        public async Task<bool> StopUpdatingFirmware(string trackerSerial)
        {
            // Same guard as StopInstallingTracker, but it stops firmware-update work.
            if (trackerSerial == null || trackerSerial.Equals(string.Empty))
            {
                throw new ApplicationException("Attempted to stop firmware update but didn't specify tracker serial number.");
            }
            await workManager.RequestStopWork(WorkType.UPDATE_FIRMWARE, trackerSerial);
            return true;
        }

        [WebEvent]
        public async Task<IObservable<object>> ExceptionListChangedForTracker(string serial)
        {
            // Both change streams are fetched before the combined stream is built.
            var localExceptionModelChanges = await localExceptionRepo.ModelChanges();
            var batteryExceptionModelChanges = await this.batteryExceptionRepo.ModelChanges();

            // Throttle emits only after two quiet seconds. For example, changes at 0 s, 1 s and
            // 1.5 s give one signal at 3.5 s. StartWith sends one signal at once on subscribe, so
            // the list loads immediately.
            return (
                localExceptionModelChanges.Merge(batteryExceptionModelChanges).Throttle(TimeSpan.FromSeconds(2.0)).Select(_ => new object())
            ).StartWith(
                new object()
            );
        }

        [WebEvent]
        public async Task<IObservable<object>> HistoryListChangedForTracker()
        {
            // Unlike the exception list, each maintenance-event change produces its own signal,
            // with no throttle, after the initial StartWith signal.
            return (
                (await this.maintenanceEventRepo.ModelChanges()).Select(_ => new object())
            ).StartWith(
                new object()
            );
        }

        [WebCallback]
        public async Task<string> GetLatestFirmwareVersion()
        {
            // Uses the first organization id the stream emits, so the call waits until one is
            // available.
            var orgId = await AppStateHolder.CurrentOrganizationId.FirstAsync();
            return this.batteryTrackerFirmwareRepo.GetLatestFirmwareVersionForOrg(orgId);
        }

        [WebCallback]
        public async Task<bool> OrganizationHasNoTrackers()
        {
            // True only when the configuration repository has no records at all.
            return !(await this.batteryTrackerConfigurationRepo.HasAnyRecords());
        }

        #region Diag

        /// <summary>
        /// cmds is handed to DiagPassthrough as a function, not a list. The result is true only
        /// when every result succeeds. For example, three commands where the tracker answers the
        /// second unsuccessfully give false.
        /// </summary>
        async Task<bool> runDiagCommands(string serial, Func<IEnumerable<UartCommand>> cmds)
        {
            var work = new Work<Tuple<UartCommand, DiagnosticPassthroughResponse>, DiagPassthroughState>(
                new DiagPassthrough(commandFactory, cmds),
                serial,
                this.AppStateHolder.LatestOrganizationId);
            await workManager.RequestWork(work);

            // Returns true only if every command both reached the tracker and reported success
            // from the tracker; with no results at all (the work was stopped) it yields false.
            return await work.ResultObservable.DefaultIfEmpty()
                        .All(pair => pair != null && pair.Item2.WasSuccessful && pair.Item2.Response.WasSuccessful);
        }

        /// <summary>
        /// Runs the UART commands that put the tracker into test mode 2.
        /// </summary>
        public async Task<bool> TESTMODE_2_EnterTestMode(string serial)
        {
            // A method group is passed, so the command list is built by DiagPassthrough, not here.
            return await runDiagCommands(serial, uartService.EnterTestMode2);
        }

        public async Task<bool> TESTMODE_2_ExitTestMode(string serial)
        {
            return await runDiagCommands(serial, uartService.ExitTestMode2);
        }

        /// <summary>
        /// The lambda defers building the command list and captures testFixture for when
        /// DiagPassthrough invokes it.
        /// </summary>
        public async Task<bool> TESTMODE_2_RunTest(string serial, TestMode2Fixture testFixture)
        {
            return await runDiagCommands(serial, () => uartService.RunTestMode2(testFixture));
        }

        /// <summary>
        /// timeValue is passed unchanged to the UART service's waveform builder, as in the
        /// fluid-level variant below.
        /// </summary>
        public async Task<bool> TESTMODE_2_SendImpactWaveform(string serial, TestMode2Fixture testFixture, int timeValue)
        {
            return await runDiagCommands(serial, () => uartService.ImpactWaveform(testFixture, timeValue));
        }

        public async Task<bool> TESTMODE_2_SendFluidLevelWaveform(string serial, TestMode2Fixture testFixture, int timeValue)
        {
            return await runDiagCommands(serial, () => uartService.FluidLevelWaveform(testFixture, timeValue));
        }

        public async Task<bool> TESTMODE_EnterTestMode(string serial)
        {
            return await runDiagCommands(serial, uartService.EnterTestMode);
        }

        public async Task<bool> TESTMODE_ExitTestMode(string serial)
        {
            return await runDiagCommands(serial, uartService.ExitTestMode);
        }

        /// <summary>
        /// All event fields are captured in the lambda and turned into commands only when the
        /// passthrough runs.
        /// </summary>
        public async Task<bool> TESTMODE_ForceEventLog(string serial, DateTime timestamp, EventId eventId,
            object eventValue, bool critical)
        {
            return await runDiagCommands(serial, () => uartService.ForceEventLog(timestamp, eventId, eventValue, critical));
        }

        /// <summary>
        /// Unlike runDiagCommands, this keeps only the last result. It returns that result's
        /// tracker response cast to ReadEventLogResponse, or null if there was no result or the
        /// response is of another type.
        /// </summary>
        public async Task<ReadEventLogResponse> TESTMODE_ReadEventAtIndex(string serial, int index)
        {
            var work = new Work<Tuple<UartCommand, DiagnosticPassthroughResponse>, DiagPassthroughState>(
                new DiagPassthrough(commandFactory, () => uartService.ReadEventLog(index)),
                serial,
                this.AppStateHolder.LatestOrganizationId);
            await workManager.RequestWork(work);

            return (await work.ResultObservableLastOrNothing())?.Item2.Response as ReadEventLogResponse;
        }

        /// <summary>
        /// Same last-result-and-cast pattern as TESTMODE_ReadEventAtIndex, for the ring buffer
        /// index.
        /// </summary>
        public async Task<GetRingBufferIndexResponse> TESTMODE_GetRingBufferIndex(string serial)
        {
            var work = new Work<Tuple<UartCommand, DiagnosticPassthroughResponse>, DiagPassthroughState>(
                new DiagPassthrough(commandFactory, uartService.GetRingBufferIndex),
                serial,
                this.AppStateHolder.LatestOrganizationId);
            await workManager.RequestWork(work);

            return (await work.ResultObservableLastOrNothing())?.Item2.Response as GetRingBufferIndexResponse;
        }

        /// <summary>
        /// Returns true only if every threshold command succeeds, as in runDiagCommands.
        /// </summary>
        public async Task<bool> TESTMODE_SetFluidPadThresholds(string serial, int padNumber, ushort[] thresholds)
        {
            return await runDiagCommands(serial, () => uartService.SetFluidPadThresholds(padNumber, thresholds));
        }

        /// <summary>
        /// Same last-result-and-cast pattern, with padNumber captured for the command builder.
        /// </summary>
        public async Task<GetFluidPadThresholdsResponse> TESTMODE_GetFluidPadThresholds(string serial, int padNumber)
        {
            var work = new Work<Tuple<UartCommand, DiagnosticPassthroughResponse>, DiagPassthroughState>(
                new DiagPassthrough(commandFactory, () => uartService.GetFluidPadThresholds(padNumber)),
                serial,
                this.AppStateHolder.LatestOrganizationId);
            await workManager.RequestWork(work);

            return (await work.ResultObservableLastOrNothing())?.Item2.Response as GetFluidPadThresholdsResponse;
        }

        /// <summary>
        /// Same last-result-and-cast pattern, for the part number.
        /// </summary>
        public async Task<GetPartNumberResponse> TESTMODE_GetPartNumber(string serial)
        {
            var work = new Work<Tuple<UartCommand, DiagnosticPassthroughResponse>, DiagPassthroughState>(
                new DiagPassthrough(commandFactory, uartService.GetPartNumber),
                serial,
                this.AppStateHolder.LatestOrganizationId);
            await workManager.RequestWork(work);

            return (await work.ResultObservableLastOrNothing())?.Item2.Response as GetPartNumberResponse;
        }

        public async Task<bool> TESTMODE_SetPartNumber(string existingSerial, string partNumber, string newSerial,
            string mfgCode, string revision, string prefix = "BD-")
        {
            // The work is keyed by existingSerial, the serial the tracker has when the commands
            // are sent; newSerial is only an argument to the command builder.
            return await runDiagCommands(existingSerial,
                () => uartService.SetPartNumber(partNumber, newSerial, mfgCode, revision, prefix));
        }

        /// <summary>
        /// Returns true only if every calibration-reset command succeeds.
        /// </summary>
        public async Task<bool> TESTMODE_SetDefaultCalibrations(string serial)
        {
            return await runDiagCommands(serial, uartService.SetDefaultCalibrations);
        }

        /// <summary>
        /// Returns true only if every erase command succeeds.
        /// </summary>
        public async Task<bool> TESTMODE_EraseEventLog(string serial)
        {
            return await runDiagCommands(serial, uartService.EraseEventLog);
        }

        public async Task<WriteParameterResponse> WriteParameter(string serial, int paramId, object valueToWrite)
        {
            // CommandPassthrough supplies a tracker version, which this builder ignores; exactly
            // one write command is sent.
            var getWork = new CommandPassthrough(commandFactory, trackerVersion =>
                new List<BatteryTrackerCommand> { commandFactory.WriteParameter(paramId, valueToWrite) });

            var work = new Work<Tuple<BatteryTrackerCommand, Response>, CommandPassthroughState>(
                getWork,
                serial,
                this.AppStateHolder.LatestOrganizationId
            );
            await workManager.RequestWork(work);
            var result = await work.ResultObservableLastOrNothing();
            // Null when the work gave no result or the response is not a WriteParameterResponse.
            return result?.Item2 as WriteParameterResponse;
        }

        public async Task<ReadParameterResponse> ReadParameter(string serial, int paramId)
        {
            // Same single-command passthrough as WriteParameter, with the version again ignored.
            var getWork = new CommandPassthrough(commandFactory, trackerVersion =>
                new List<BatteryTrackerCommand> { commandFactory.ReadParameter(paramId) });

            var work = new Work<Tuple<BatteryTrackerCommand, Response>, CommandPassthroughState>(
                getWork,
                serial,
                this.AppStateHolder.LatestOrganizationId
            );
            await workManager.RequestWork(work);
            var result = await work.ResultObservableLastOrNothing();
            return result?.Item2 as ReadParameterResponse;
        }

        public async Task<ReadLatestResponse> GetReadLatestValues(string serial)
        {
            // Unlike the parameter commands, ReadLatest is built from the tracker version that
            // CommandPassthrough supplies.
            var getWork = new CommandPassthrough(commandFactory, trackerVersion =>
                new List<BatteryTrackerCommand> { commandFactory.ReadLatest(trackerVersion) });

            var work = new Work<Tuple<BatteryTrackerCommand, Response>, CommandPassthroughState>(
                getWork,
                serial,
                this.AppStateHolder.LatestOrganizationId
            );
            await workManager.RequestWork(work);
            var result = await work.ResultObservableLastOrNothing();
            // Null when there was no result or the response is not a ReadLatestResponse.
            return result?.Item2 as ReadLatestResponse;
        }


        #endregion
    }
}
