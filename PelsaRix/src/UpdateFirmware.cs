/*
 * Drives a firmware update as two phases of work over a tracker connection. GetUpdatedState
 * builds, or resets and reuses, a command list: enter bootload mode, the data-writing commands for
 * the organization's latest firmware file, then execute bootload. The first ProcessWork run sends
 * these commands in order, reports progress on StatusChanges, and ends by throwing
 * NeedToDisconnectException. A later run given a state with DidSendExecuteCommand set compares the
 * version the device reports with the file's version. On a match it records a maintenance event,
 * saves the tracker with its new version, and completes Results.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Threading;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Linq;

namespace PelsaRix
{
    public class UpdateFirmware : IWorkDefinition<UpdateFirmwareResult, UpdateFirmwareState>
    {
        private readonly AppStateHolder appStateHolder;
        private readonly BatteryTrackerFirmwareRepository batteryTrackerFirmwareRepo;
        private readonly OrgModelRepositories orgModelRepos;
        private readonly BatteryTracker tracker;
        private readonly OrgSyncRepository orgSyncRepo;

        private Subject<WorkStatus> statusChangesSubject = new Subject<WorkStatus>();

        /// <summary>
        /// Public, and the same subject that Results returns.
        /// </summary>
        public Subject<UpdateFirmwareResult> resultSubject = new Subject<UpdateFirmwareResult>();

        public UpdateFirmware(
            AppStateHolder appStateHolder,
            BatteryTrackerCommandFactory commandFactory,
            BatteryTrackerFirmwareRepository batteryTrackerFirmwareRepo,
            OrgModelRepositories orgModelRepos,
            OrgSyncRepository orgSyncRepo,
            BatteryTracker tracker)
        {
            this.orgSyncRepo = orgSyncRepo;
            this.orgModelRepos = orgModelRepos;
            this.tracker = tracker;
            this.batteryTrackerFirmwareRepo = batteryTrackerFirmwareRepo;
            this.appStateHolder = appStateHolder;
            CommandFactory = commandFactory;
        }

        public IObservable<UpdateFirmwareResult> Results { get { return resultSubject;} }

        public IObservable<WorkStatus> StatusChanges { get { return statusChangesSubject.AsObservable(); } }

        public WorkType Type { get { return WorkType.UPDATE_FIRMWARE; } }

        public BatteryTrackerCommandFactory CommandFactory { get; private set; }

        public async Task<UpdateFirmwareState> GetUpdatedState(UpdateFirmwareState currentState, BatteryTrackerBLE tracker)
        {
            var orgId = await appStateHolder.CurrentOrganizationId.FirstAsync();
            // With no firmware file the path is empty, and that empty path is what goes to IsStale
            // and to the factory.
            var latestFirmwarePath = batteryTrackerFirmwareRepo.GetLatestFirmwareFileForOrg(orgId) ?? "";

            if (currentState == null ||
                currentState.IsStale(orgId, latestFirmwarePath))
            {
                var commandsToSend = new List<BootloaderCommand>();
                commandsToSend.Add(CommandFactory.EnterBootloadMode());
                try
                {
                    // The catch reports the failure twice: as an error on Results with the
                    // original exception as inner, and as an exception thrown to the caller. After
                    // OnError, the subject forwards no further values.
                    commandsToSend.AddRange(CommandFactory.WriteBootloadDataCommands(latestFirmwarePath));
                }
                catch (Exception e)
                {
                    resultSubject.OnError(new WorkCannotContinueException("Could not write bootload data commands.", e));
                    throw new WorkCannotContinueException("Could not write bootload data commands.");
                }
                commandsToSend.Add(CommandFactory.ExecuteBootload());

                return new UpdateFirmwareState(orgId, latestFirmwarePath, commandsToSend);
            }

            // A state that is not stale is reused, and each of its commands is reset before the
            // list is sent again.
            currentState.CommandsToSend.DoForEach(c =>
                {
                    c.Reset();
                }
            );
            return currentState;
        }

        public async Task ProcessWork(UpdateFirmwareState state, BatteryTrackerBLE trackerBle, CancellationToken cancellationToken, Func<BatteryTrackerCommand, CancellationToken, Task<Response>> transact)
        {
            // Second phase: the execute command was sent on an earlier run.
            if (state.DidSendExecuteCommand)
            {
                var latestVersion = trackerBle.CurrentFirmwareVersionString;
                var newFirmwareVersion = batteryTrackerFirmwareRepo.GetVersionFromFilename(state.FirmwareFile);
                if (latestVersion.Equals(newFirmwareVersion))
                {
                    // Item1 tells whether the event was created; Item2 is passed on to the data
                    // repository when building the event data.
                    var didCreateMaintenanceEvent = await orgModelRepos.MaintenanceEventRepository.CreateUpdateFirmwareEvent(tracker.Id);
                    if (didCreateMaintenanceEvent.Item1)
                    {
                        var eventDataObj = new Dictionary<string, string>()
                        {
                            {"old_version", tracker.FirmwareVersion ?? "unknown"},
                            {"new_version", newFirmwareVersion}
                        };
                        var eventDataJson = JsonConvert.SerializeObject(eventDataObj);
                        var eventData = orgModelRepos.MaintenanceEventDataRepository.New(didCreateMaintenanceEvent.Item2, eventDataJson);
                        var eventDataList = new List<MaintenanceEventData>() {eventData};
                        await orgModelRepos.MaintenanceEventDataRepository.InsertAll(eventDataList);
                        await orgSyncRepo.QueueNewModels(eventDataList);

                        // The tracker is saved locally and also queued for sync.
                        tracker.FirmwareVersion = newFirmwareVersion;
                        await orgModelRepos.BatteryTrackerRepository.InsertOrReplace(tracker);
                        await orgSyncRepo.QueueSaveModel(tracker);

                        resultSubject.OnNext(
                            new UpdateFirmwareResult()
                                {
                                    NewFirmwareVersion = newFirmwareVersion
                                });
                        // Completing Results after one value marks the whole update as finished.
                        resultSubject.OnCompleted();
                    }
                    else
                    {
                        Console.WriteLine("ERROR: Firmware update finished but failed to create maintenance event entry.");
                        // This path reports the error on Results but throws nothing, so
                        // ProcessWork returns normally.
                        resultSubject.OnError(
                            new ApplicationException("Firmware updated but did not create new maintenance event entry."));
                    }
                }
                else
                {
                    resultSubject.OnError(
                        new ApplicationException("Device did not report expected version number after firmware update.")
                    );
                    // On a version mismatch the error goes both to Results and to the caller.
                    throw new WorkCannotContinueException("Device did not report expected version number after firmware update.");
                }
            }
            else
            {
                // The first progress value is 0 of 1, sent before any command.
                statusChangesSubject.OnNext(
                    new WorkStatus(Type, "Entering Bootload Mode", 0, 1, 0));
                // The total is the command count minus one. For example, 1 enter, 10 write and 1
                // execute command give a total of 11, while completed counts every successful send
                // from the first.
                Func<int, WorkStatus> newWorkStatus = (int completed) =>
                    new WorkStatus(
                        Type,
                        "Sending Firmware Image",
                        completed,
                        state.CommandsToSend.Count() - 1,
                        0);
                int completedUnits = 0;

                foreach (BootloaderCommand command in state.CommandsToSend)
                {
                    var isExecuteCommand = command is ExecuteBootloadCommand;
                    if (isExecuteCommand) {
                        statusChangesSubject.OnNext(
                            new WorkStatus(
                                Type,
                                "Executing Bootload Command",
                                99,
                                100,
                                0));
                        // The flag is set before the send, so it stays set even if sending the
                        // execute command fails.
                        state.DidSendExecuteCommand = true;
                    }

                    try {
                        var response = await transact(command, cancellationToken);
                        if (!response.WasSuccessful)
                        {
                            // Inside the try, so a non-success response to the execute command is
                            // swallowed like any other exception from that command.
                            throw new NeedToDisconnectException("Device responded with non-success during firmware update.");
                        }

                        completedUnits++;
                        Console.WriteLine($"Was successful: {response.WasSuccessful}");
                        statusChangesSubject.OnNext(newWorkStatus.Invoke(completedUnits));
                    }
                    catch
                    {
                        // Exceptions from any other command are rethrown and end the run. One from
                        // the execute command is dropped, and the loop goes on to the final throw.
                        if (!isExecuteCommand) {
                            Console.WriteLine("Got an exception after sending ExecuteBootloadCommand");
                            throw;
                        }
                    }
                }

                // Reached whenever the loop finishes, so the first phase always ends with this
                // exception.
                throw new NeedToDisconnectException("Need device to advertise to complete firmware update.");
            }
        }
    }

    /// <summary>
    /// Thrown both when the device answers with non-success during the update and at the end of the
    /// sending phase.
    /// </summary>
    public class NeedToDisconnectException : ApplicationException
    {
        public NeedToDisconnectException(string reason) : base(reason)
        {
        }
    }
}
