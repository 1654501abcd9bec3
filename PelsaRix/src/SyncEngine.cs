/*
 * Coordinates data sync for the signed-in user and their organizations. A session subscription
 * starts a throttled watch on repository updates, and each change fires background dirty-record
 * syncs for the current user and organization handles. The web callbacks run full syncs for the
 * user and organizations. Organization syncs run concurrently and fill a shared
 * org-to-firmware-version map; the engine then fetches missing firmware and publishes the versions
 * held locally into app state. An AppOutOfDateException sets OutOfDate in state and makes the call
 * return false, and sync errors for the current organization are pushed to FailedSyncs.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Newtonsoft.Json;
using System.Reactive;
using System.Threading.Tasks;
using System.Collections.Generic;
using ModernHttpClient;
using SQLite;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Threading.Tasks.Dataflow;

namespace PelsaRix {
    [HasWebCallbacks]
    public class SyncEngine {
        private string CurrentOrganizationId {
            get {
                return this.appStateHolder.LatestOrganizationId;
            }
        }
        private AppStateHolder appStateHolder { get; }
        private SyncRepository syncRepo { get; }
        private SimpleInjector.Container container { get; }
        private Config config { get; }
        private ILogPrinter logger { get; }
        private OrganizationHandlesRepository orgHandlesRepo { get; }
        private UserHandlesRepository userHandlesRepo { get; }
        private BatteryTrackerFirmwareRepository batteryTrackerFirmwareRepo { get; }
        /// <summary>
        /// Maps organization id to firmware version. Each SyncOrganizations run clears it, passes
        /// it to every OrgSyncEngine.Sync, then reads it to decide which firmware to fetch and
        /// publish.
        /// </summary>
        public ConcurrentDictionary<string, string> FirmwareVersionsPerOrg { get; private set; }
        private Subject<Sync> failedSyncs { get; }
        public IObservable<Sync> FailedSyncs {
            get {
                return failedSyncs;
            }
        }
        /// <summary>
        /// Token the update subscription was built for. SessionChanged compares against it so a
        /// repeated session with the same token keeps the existing subscription.
        /// </summary>
        private string currentUserToken { get; set; }

        public SyncEngine(
            AppStateHolder appStateHolder,
            OrganizationHandlesRepository orgHandlesRepo,
            UserHandlesRepository userHandlesRepo,
            BatteryTrackerFirmwareRepository batteryTrackerFirmwareRepo,
            Config config,
            SimpleInjector.Container container,
            ILogPrinter logger,
            SyncRepository syncRepo
        ) {
            this.logger = logger;
            this.orgHandlesRepo = orgHandlesRepo;
            this.userHandlesRepo = userHandlesRepo;
            this.container = container;
            this.appStateHolder = appStateHolder;
            this.config = config;
            this.syncRepo = syncRepo;
            this.batteryTrackerFirmwareRepo = batteryTrackerFirmwareRepo;

            FirmwareVersionsPerOrg = new ConcurrentDictionary<string, string>();
            failedSyncs = new Subject<Sync>();

            appStateHolder.UserSession.Subscribe(SessionChanged);
        }

        private IDisposable newSyncsSubscription;
        private void SessionChanged(ApplicationState.UserSession session) {

            // A missing email or token clears the stored token, so the next valid session always
            // rebuilds the subscription.
            if (session?.Email == null || session?.Token == null) {
                currentUserToken = null;
                newSyncsSubscription?.Dispose();
                return;
            }

            if (session.Token != currentUserToken) {
                currentUserToken = session.Token;

                newSyncsSubscription?.Dispose();
                // With a zero throttle, every count passes through at once in tests. Otherwise a
                // burst of updates within 2 seconds yields only the last count.
                var throttle = (this.config.Environment == "test") ? 0 : 2000;
                // Each signal is reduced to its item count, and DistinctUntilChanged drops
                // repeats. For example, counts 3, 3, 5 trigger two syncs, not three. Retry
                // resubscribes after an error so the watch keeps running.
                newSyncsSubscription = syncRepo.ModelUpdatesSignal
                    .Select(list => list.ToList().Count())
                    .Throttle((TimeSpan.FromMilliseconds(throttle)))
                    .DistinctUntilChanged()
                    .Do(_ => OnNewSyncs())
                    .Retry()
                    .Subscribe();
                }
        }

        private void OnNewSyncs() {
            // The user and organization dirty syncs run on the thread pool at the same time and
            // are not awaited, so OnNewSyncs returns at once.
            Task.Run (() =>
                orgHandlesRepo.FindCurrent().SyncEngine.SyncDirtyRecords()
            );
            Task.Run (() =>
                userHandlesRepo.FindCurrent().SyncEngine.SyncDirtyRecords()
            );
        }

        [WebEvent]
        async public Task<IObservable<Sync>> FailedSyncStream() {
            // Each caller gets its own subscription to failedSyncs, which is disposed when that
            // caller unsubscribes.
            return await Task.FromResult(Observable.Create<Sync>(obs => {
                var unsub = FailedSyncs.Subscribe(obs);

                return () => {
                    unsub.Dispose();
                };
            }));
        }

        [WebCallback]
        async public Task<bool> SyncAll() {
            // The user is synced first. The organization list comes from the current user's
            // organization repository, so it reflects that sync.
            if(appStateHolder.LatestOutOfDate) {
                return false;
            }

            if(appStateHolder.LatestOrganizationId == null) {
                return false;
            }

            await SyncCurrentUser();
            var orgs = await ((UserModelRepositories)userHandlesRepo.FindCurrent().ModelRepositories).OrganizationRepository.FindAll();

            return await SyncOrganizations(orgs.Select(o => o.Id));
        }

        [WebCallback]
        async public Task<bool> SyncCurrent() {
            // FirstAsync reads the current OutOfDate value once rather than waiting for changes.
            var outOfDate = await appStateHolder.OutOfDate.FirstAsync();
            if(outOfDate) {
                return false;
            }

            await SyncCurrentUser();
            await SyncCurrentOrganization();
            return true;
        }

        [WebCallback]
        async public Task<bool> SyncCurrentUser() {
            var handles = userHandlesRepo.FindCurrent();
            if(handles != null) {
                try {
                    return await ((UserSyncEngine)handles.SyncEngine).Sync();
                } catch(AppOutOfDateException) {
                    // UpdateState yields a nested task here, and Unwrap makes the await last until
                    // the state change itself completes.
                    await appStateHolder.UpdateState((state) => {
                        state.OutOfDate = true;
                        return state;
                    }).Unwrap();
                    return false;
                }
            } else {
                return false;
            }
        }

        [WebCallback]
        async public Task<bool> SyncCurrentOrganization() {
            var id = await appStateHolder.CurrentOrganizationId.FirstAsync();

            if(id != null) {
                return await (SyncOrganizations(new string[] { id }));
            } else {
                return false;
            }
        }


        async public Task<bool> SyncOrganizations(IEnumerable<string> orgIds) {
            var outOfDate = await appStateHolder.OutOfDate.FirstAsync();
            if(outOfDate){
                return false;
            }

            // Start's callback sets each requested organization's LastUpdatedTimes entry to the
            // default DateTime value.
            var backgroundable = container.GetInstance<IBackgroundable>();
            backgroundable.Start(async () => {
                foreach(var id in orgIds){
                    await appStateHolder.UpdateState(currentState =>
                    {
                        currentState.LastUpdatedTimes = currentState.LastUpdatedTimes.SetItem(id, new System.DateTime());
                        return currentState;
                    });
                }
            });

            // End is called however the run ends after Start, so the background work is closed
            // even when the run stops early or throws.
            try {
                // Cleared first so that versions from an earlier run cannot cause fetches or state
                // updates in this one.
                FirmwareVersionsPerOrg.Clear();

                int shouldUpdate = 0;
                try {
                    // All organizations sync concurrently. If any of them throws
                    // AppOutOfDateException, it is caught here. Any other exception leaves the
                    // method, with End still called by the finally block.
                    await Task.WhenAll(orgIds.Select(Sync));
                } catch(AppOutOfDateException) {
                    shouldUpdate = 1;
                }

                switch(shouldUpdate) {
                    case 1:
                    {
                        await appStateHolder.UpdateState(state => {
                            state.OutOfDate = true;
                            return state;
                        }).Unwrap();
                        return false;
                    }
                    default:
                        break;
                }

                // Downloads each missing firmware version once, through one representative
                // organization per version.
                await Task.WhenAll(FindOrgsNeedingFirmware().Select(GetFirmware));

                // Only versions already stored locally are written to state, so a version whose
                // download did not produce a local copy is left out.
                var orgsWithLocalFirmware = FirmwareVersionsPerOrg.Where(orgKvp => batteryTrackerFirmwareRepo.FirmwareVersionExists(orgKvp.Value));

                foreach(var orgKvp in orgsWithLocalFirmware) {
                    string orgId = orgKvp.Key;
                    string firmwareVersion = orgKvp.Value;

                    await appStateHolder.UpdateState(currentState =>
                    {
                        currentState.LatestAvailableFirmwareForOrg = currentState.LatestAvailableFirmwareForOrg.SetItem(orgId, firmwareVersion);
                        return currentState;
                    }).Unwrap();
                }

                batteryTrackerFirmwareRepo.CleanupUnusedFirmwareVersions();

                return true;
            }
            finally {
                backgroundable.End();
            }
        }

        public IEnumerable<string> FindOrgsNeedingFirmware() {
            // Groups organizations by version, keeps the versions not found locally, and returns
            // one organization per kept group. For example, {A: v1, B: v1, C: v2} with only v1
            // missing returns a single organization, either A or B. An empty map returns an empty
            // list.
            if (FirmwareVersionsPerOrg.Any()) {
                var firmwareNeedsSync = FirmwareVersionsPerOrg.GroupBy(kvp => kvp.Value);
                var firmwareToFetch = FirmwareVersionsPerOrg.Values.Distinct().Where(v => {
                    return !batteryTrackerFirmwareRepo.FirmwareVersionExists(v);
                });

                return firmwareNeedsSync.Where(o => firmwareToFetch.Contains(o.Key)).Select(o => o.First().Key);
            } else {
                return new List<string>();
            }
        }

        async public Task<bool> Sync(string organization) {
            // The organization's engine receives the shared dictionary, which is how
            // FirmwareVersionsPerOrg gets its entries during a run.
            return await ((OrgSyncEngine)this.orgHandlesRepo.FindById(organization).SyncEngine).Sync(this.FirmwareVersionsPerOrg);
        }

        async public Task<string> GetFirmware(string organization) {
            return await ((OrgSyncEngine)this.orgHandlesRepo.FindById(organization).SyncEngine).GetFirmware();
        }


        public void SetSyncError(string orgId, Sync error) {
            // Errors for organizations other than the current one are dropped without being
            // published.
            if(orgId == CurrentOrganizationId) {
                failedSyncs.OnNext(error);
            }
        }
    }
}
