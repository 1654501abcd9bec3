using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using PelsaRix.Work;

namespace PelsaRix
{
    /// <summary>
    /// Queues the tracker work nobody asks for explicitly, for the trackers of the current
    /// organization: a clock update when an advertised clock has drifted, a configuration update
    /// when a tracker's configuration is not the latest, and an event log read when a tracker has
    /// events the app has not read (only while the current user has not turned automatic syncing
    /// off). Created once at start; its subscriptions last for the life of the app.
    /// </summary>
    public class AmbientWorkManager : ServiceBase
    {
        static readonly TimeSpan ResubscribeDelay = TimeSpan.FromSeconds(5);

        readonly IWorkManagerRequests workManager;
        readonly BatteryTrackerCommandFactory commandFactory;
        readonly BatteryTrackerConfigurationRepository configRepo;
        readonly ScheduledMaintenanceTaskService scheduleService;
        readonly BatteryReadingProcessorFactory readingProcessorFactory;
        readonly UserRepository userRepo;

        /// <summary>
        /// The work this class requested that has not left the queue yet, by tracker serial and
        /// work type.
        /// </summary>
        readonly Dictionary<(string Serial, WorkType Type), IWork> requestedWork = new Dictionary<(string Serial, WorkType Type), IWork>();

        volatile bool automaticSyncAllowed = true;

        public AmbientWorkManager(
            AppStateHolder appStateHolder,
            OrganizationHandlesRepository orgHandlesRepository,
            UserHandlesRepository userHandlesRepository,
            ILogPrinter logger,
            IOrgTrackersInfo orgTrackersInfo,
            IDeviceManager deviceManager,
            IWorkManagerRequests workManager,
            BatteryTrackerCommandFactory commandFactory,
            BatteryTrackerConfigurationRepository configRepo,
            ScheduledMaintenanceTaskService scheduleService,
            BatteryReadingProcessorFactory readingProcessorFactory,
            UserRepository userRepo)
            : base(appStateHolder, orgHandlesRepository, userHandlesRepository, logger)
        {
            this.workManager = workManager;
            this.commandFactory = commandFactory;
            this.configRepo = configRepo;
            this.scheduleService = scheduleService;
            this.readingProcessorFactory = readingProcessorFactory;
            this.userRepo = userRepo;

            var advertisements = deviceManager.Advertisements;

            // The preference is read again whenever the organization, the session or a user row
            // changes.
            Resubscribing(
                AppStateHolder.CurrentOrganizationId
                    .CombineLatest(AppStateHolder.UserSession, userRepo.ModelChangesSignal.ToUnit().StartWith(Unit.Default), (orgId, session, _) => orgId)
                    .Select(_ => Observable.FromAsync(ReadAutomaticSyncPreference))
                    .Switch(),
                "automatic sync preference")
                .Subscribe(allowed => automaticSyncAllowed = allowed);

            Resubscribing(orgTrackersInfo.TrackersNeedingRTCUpdate(advertisements), "trackers needing a clock update")
                .Subscribe(tracker => Request(tracker.Serial, WorkType.UPDATE_RTC, orgId =>
                    new Work<BatteryTrackerBLE, UpdateRealtimeClockState>(new UpdateRealtimeClock(commandFactory), tracker.Serial, orgId)));

            Resubscribing(orgTrackersInfo.TrackersNeedingConfigUpdates(), "trackers needing a configuration update")
                .Subscribe(trackers =>
                {
                    foreach (var tracker in trackers)
                    {
                        Request(tracker.Serial, WorkType.CONFIGURE, orgId =>
                            new Work<BatteryTracker, UpdateConfigsState>(
                                new UpdateConfigs(commandFactory, configRepo, OrgModelRepositories, OrgSyncRepository, scheduleService),
                                tracker.Serial, orgId));
                    }
                });

            Resubscribing(orgTrackersInfo.TrackersNeedingSync(advertisements), "trackers needing a sync")
                .Where(_ => automaticSyncAllowed)
                .Subscribe(tracker => Request(tracker.Serial, WorkType.READ_EVENT_LOG, orgId =>
                    new Work<ReadEventLogStatus, ReadEventLogState>(
                        new ReadEventLog(tracker, commandFactory, configRepo, OrgModelRepositories, AppStateHolder, OrgSyncRepository, readingProcessorFactory),
                        tracker.Serial, orgId)));
        }

        /// <summary>
        /// Requests the work unless this class already has work of that type queued for the
        /// tracker. The entry is dropped when the work leaves the queue, or is refused by it
        /// because BatteryTrackerService queued the same work first.
        /// </summary>
        async void Request<TResult, TState>(string serial, WorkType type, Func<string, Work<TResult, TState>> createWork)
            where TResult : class where TState : class
        {
            try
            {
                var orgId = AppStateHolder.LatestOrganizationId;
                if (serial == null || orgId == null)
                {
                    return;
                }

                Work<TResult, TState> work;
                lock (requestedWork)
                {
                    if (requestedWork.ContainsKey((serial, type)))
                    {
                        return;
                    }
                    work = createWork(orgId);
                    requestedWork[(serial, type)] = work;
                }

                work.ResultObservable.Subscribe(_ => { }, _ => Forget(serial, type), () => Forget(serial, type));

                Console.WriteLine($"AmbientWorkManager: requesting {type} work for {serial}");
                await workManager.RequestWork(work);
            }
            catch (Exception e)
            {
                Console.WriteLine($"ERROR: AmbientWorkManager could not request {type} work for {serial}: {e}");
                Forget(serial, type);
            }
        }

        void Forget(string serial, WorkType type)
        {
            lock (requestedWork)
            {
                requestedWork.Remove((serial, type));
            }
        }

        /// <summary>
        /// Only an explicit "no" from the current user stops automatic syncing; no user, no
        /// choice yet or a failed lookup leave it on.
        /// </summary>
        async Task<bool> ReadAutomaticSyncPreference()
        {
            if (AppStateHolder.LatestOrganizationId == null || AppStateHolder.LatestUserSession?.Email == null)
            {
                return true;
            }
            try
            {
                var user = await userRepo.GetCurrentUser();
                return user?.PrefersAutomaticRaptorSyncing != false;
            }
            catch (Exception e)
            {
                Console.WriteLine($"AmbientWorkManager: could not read the automatic sync preference: {e.Message}");
                return true;
            }
        }

        /// <summary>
        /// These streams query the organization's database; after an error the stream is logged
        /// and subscribed again a little later, so one failed query does not stop the ambient
        /// work for the rest of the app's life.
        /// </summary>
        static IObservable<T> Resubscribing<T>(IObservable<T> source, string name)
        {
            return source.Catch<T, Exception>(e =>
            {
                Console.WriteLine($"ERROR: AmbientWorkManager stream of {name} failed: {e.Message}");
                return Resubscribing(source, name).DelaySubscription(ResubscribeDelay);
            });
        }
    }
}
