/*
 * Turns a demo mode on and off, backed by local SQLite databases for one fixed organization ID and
 * one fixed user token. Enable builds an organization handle bundle and a user handle bundle, each
 * holding an async db, a demo sync engine, model repositories and a sync repository, then
 * registers them with the handle repositories and publishes a demo session and current
 * organization through the app state holder. Disable drops the cached bundles, unregisters them
 * and deletes both demo databases, so the next Enable builds them again. Reset reopens both
 * databases with a forced reset, and the organization reset also moves stored maintenance dates
 * forward by the time elapsed since a fixed epoch.
 */
using SimpleInjector;
using System;
using System.Threading.Tasks;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PelsaRix
{
    [HasWebCallbacks]
    public class DemoService
    {
        /// <summary>
        /// Reference instant for the date shift in ResetDemoOrgHandles: the seconds between this
        /// instant and now are added to the stored maintenance dates.
        /// </summary>
        private static DateTime DemoEpoch = DateTime.Parse("2017-04-03");

        /// <summary>
        /// Enable sets this and Disable clears it; while it is false, DemoOrgHandles returns null
        /// even if a bundle is still cached.
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Cached across calls: Enable builds a bundle only when its field is null, and Disable
        /// nulls both so the next Enable builds fresh ones.
        /// </summary>
        private DemoOrganizationHandles orgHandles { get; set; }
        private DemoUserHandles userHandles { get; set; }

        private ISQLiteConnectionFactory sqliteConnectionFactory { get; }

        private OrgModelRepositoryFactory modelRepositoryFactory { get; }
        private UserModelRepositoryFactory userModelRepositoryFactory { get; }
        private OrganizationHandlesRepository orgHandlesRepo { get; }
        private UserHandlesRepository userHandlesRepo { get; }
        private AppStateHolder appStateHolder { get; }
        private Container container { get; }

        public DemoService(
            Container container,
            ISQLiteConnectionFactory sqliteConnectionFactory,
            AppStateHolder appStateHolder,
            OrganizationHandlesRepository orgHandlesRepo,
            UserHandlesRepository userHandlesRepo,
            OrgModelRepositoryFactory modelRepositoryFactory,
            UserModelRepositoryFactory userModelRepositoryFactory)
        {
            IsEnabled = false;
            this.container = container;
            this.sqliteConnectionFactory = sqliteConnectionFactory;
            this.appStateHolder = appStateHolder;
            this.modelRepositoryFactory = modelRepositoryFactory;
            this.orgHandlesRepo = orgHandlesRepo;
            this.userModelRepositoryFactory = userModelRepositoryFactory;
            this.userHandlesRepo = userHandlesRepo;
        }

        [WebCallback]
        public async Task<bool> Enable(bool forceReset)
        {
            // Calling Enable while already enabled changes nothing and still returns true, so
            // forceReset has no effect then.
            if (!this.IsEnabled)
            {
                // Set before the first await, so a second call that arrives while the handles are
                // still being built sees demo mode as on and skips the setup.
                IsEnabled = true;

                var demoSession = new ApplicationState.UserSession
                {
                    Email = "demo@example.com",
                    Token = "xyz-token-123",
                    Name = "John Demo"
                };

                // A bundle still cached from earlier is reused, and forceReset only applies when
                // the bundle is built here.
                if (orgHandles == null)
                {
                    orgHandles = await CreateDemoOrganizationHandles(forceReset);
                    orgHandlesRepo.SetDemoHandle(orgHandles);
                }

                if (userHandles == null)
                {
                    userHandles = CreateDemoUserHandles(forceReset);
                    userHandlesRepo.SetDemoHandle(userHandles);
                }

                // Unwrap flattens the nested task from UpdateState, so this await waits for the
                // state update itself and not just for it to be queued.
                await appStateHolder.UpdateState(
                    state =>
                    {
                        state.UserSession = demoSession;
                        state.CurrentOrganizationId = "00000000-0000-0000-0000-000000000000"; // demo org ID    
                        return state;
                    }).Unwrap();

                // The new session makes the organization handles repository drop every handle,
                // the demo one included, so it is set again once the session is published.
                orgHandlesRepo.SetDemoHandle(orgHandles);
            }

            return true;
        }

        [WebCallback]
        public Task<bool> Disable()
        {
            IsEnabled = false;
            // Nulling the fields makes the next Enable rebuild both bundles; the databases are
            // deleted below by the same organization ID and token used to open them.
            orgHandles = null;
            userHandles = null;
            orgHandlesRepo.ClearDemoHandle();
            userHandlesRepo.ClearDemoHandle();
            sqliteConnectionFactory.DeleteForOrganization("00000000-0000-0000-0000-000000000000");
            sqliteConnectionFactory.DeleteForUser("xyz-token-123");

            return Task.FromResult(true);
        }

        /// <summary>
        /// Either handle may be null if demo mode was never enabled; both resets then do nothing.
        /// </summary>
        [WebCallback]
        public async Task<bool> Reset()
        {
            await ResetDemoOrgHandles(orgHandles);
            ResetDemoUserHandles(userHandles);
            return await Task.FromResult(true);
        }


        /// <summary>
        /// Returns the cached organization bundle only while enabled; it is null when disabled or
        /// before Enable has built it.
        /// </summary>
        public OrganizationHandles DemoOrgHandles
        {
            get
            {
                if (IsEnabled)
                {
                    return orgHandles;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Blocks until the demo organization database is opened and migrated, binds a
        /// container-resolved IAsyncDb to that open task, and creates the model and sync
        /// repositories against that db.
        /// </summary>
        private async Task<DemoOrganizationHandles> CreateDemoOrganizationHandles(bool forceReset)
        {
            string demoOrgId = "00000000-0000-0000-0000-000000000000";

            var dbTask = this.sqliteConnectionFactory.OpenAndMigrateForDemo(demoOrgId, forceReset);
            dbTask.Wait();

            var asyncDb = container.GetInstance<IAsyncDb>();
            asyncDb.DbTask = dbTask;
            var syncEngine = new DemoOrgSyncEngine();

            var repos = modelRepositoryFactory.Create(demoOrgId, asyncDb);

            var syncRepo = this.container.GetInstance<OrgSyncRepository>();

            syncRepo.Initialize(demoOrgId, asyncDb);

            var orgHandles = new DemoOrganizationHandles
            {
                AsyncDb = asyncDb,
                SyncEngine = syncEngine,
                ModelRepositories = repos,
                SyncRepository = syncRepo
            };

            // With forceReset the new bundle is reset straight away, which reopens the database
            // with a forced reset, replaces asyncDb.DbTask and shifts the maintenance dates.
            if (forceReset)
            {
                await ResetDemoOrgHandles(orgHandles);
            }

            return orgHandles;
        }

        /// <summary>
        /// Builds the user bundle the same way as the organization bundle, but synchronously; its
        /// forced reset only reopens the database and shifts no dates.
        /// </summary>
        private DemoUserHandles CreateDemoUserHandles(bool forceReset)
        {
            string demoOrgId = "00000000-0000-0000-0000-000000000000";
            string demoUserToken = "xyz-token-123";

            var dbTask = this.sqliteConnectionFactory.OpenAndMigrateUserForDemo(demoUserToken, forceReset);

            dbTask.Wait();

            var asyncDb = this.container.GetInstance<IAsyncDb>();
            asyncDb.DbTask = dbTask;
            var syncEngine = new DemoUserSyncEngine();

            // The database is opened by the demo token, while the repositories and the sync
            // repository are created with the demo organization ID.
            var repos = userModelRepositoryFactory.Create(demoOrgId, asyncDb);

            var syncRepo = this.container.GetInstance<OrgSyncRepository>();

            syncRepo.Initialize(demoOrgId, asyncDb);

            var demoUserHandles = new DemoUserHandles
            {
                AsyncDb = asyncDb,
                SyncEngine = syncEngine,
                ModelRepositories = repos,
                SyncRepository = syncRepo
            };

            if (forceReset)
            {
                ResetDemoUserHandles(demoUserHandles);
            }

            return demoUserHandles;
        }

        /// <summary>
        /// Reopens the demo organization database with a forced reset, points the existing bundle's
        /// AsyncDb at the new open task, then moves maintenance event times, task due dates and
        /// scheduled start dates forward and writes each row back.
        /// </summary>
        private async Task ResetDemoOrgHandles(OrganizationHandles handles)
        {
            if (handles != null)
            {
                var dbTask = this.sqliteConnectionFactory.OpenAndMigrateForDemo("00000000-0000-0000-0000-000000000000", true);

                dbTask.Wait();

                var db = handles.AsyncDb;
                db.DbTask = dbTask;
                // Computed once, so every row moves by the same amount; for example, if now is
                // exactly ten days after DemoEpoch, secs is 864000 and each date moves ten days
                // later.
                var secs = DateTime.UtcNow.Subtract(DemoService.DemoEpoch).TotalSeconds;

                // Any failure stops the remaining updates and is only printed; rows already
                // written keep their new dates, and Reset still returns true.
                try
                {
                    var events = await db.GetTable<MaintenanceEventRecord>();
                    foreach (var maintenanceEvent in events)
                    {
                        maintenanceEvent.MaintenanceTime = maintenanceEvent.MaintenanceTime.AddSeconds(secs);

                        await db.InsertOrReplace(maintenanceEvent);
                    }

                    var tasks = await db.GetTable<MaintenanceTaskRecord>();
                    foreach (var maintenanceTask in tasks)
                    {
                        maintenanceTask.DueDate = maintenanceTask.DueDate.AddSeconds(secs);

                        await db.InsertOrReplace(maintenanceTask);
                    }

                    var schedTasks = await db.GetTable<ScheduledMaintenanceTaskRecord>();
                    foreach (var schedTask in schedTasks)
                    {
                        // Scheduled tasks without a start date are neither changed nor written
                        // back.
                        if(schedTask.StartDate.HasValue)
                        {
                            schedTask.StartDate = schedTask.StartDate.Value.AddSeconds(secs);

                            await db.InsertOrReplace(schedTask);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Reopens the demo user database with a forced reset; unlike the org reset it shifts no
        /// dates.
        /// </summary>
        private void ResetDemoUserHandles(UserHandles handles)
        {
            if (handles != null)
            {
                var dbTask = this.sqliteConnectionFactory.OpenAndMigrateUserForDemo("xyz-token-123", true);
                dbTask.Wait();
                handles.AsyncDb.DbTask = dbTask;
            }
        }
    }
}
