/*
 * Runs the app's sync code end to end over HTTP against one API server started for the whole
 * fixture. Before each test the file folder is emptied, the container is pointed at that server
 * with a current organisation, and that organisation is created locally. Tests store records
 * through LocalForage or the repositories, drive SyncEngine or CurrentOrgSyncEngine, and read
 * results back from the server through CurrentOrgApi or from the local stores. Two tests start a
 * second, short-lived server that refuses this app's version, then point Config at it and back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using SimpleInjector;

namespace PelsaRix
{
    /// <summary>
    /// Cloud jobs (J1, J2, J14, J17) through the app's real OrganizationApi and UserApi against the
    /// REST API stand-in, started in-process on a loopback port; it offers the bundled firmware.
    /// The environment is not "test", so the auto-push waits 2 s and does not race the syncs a test
    /// starts itself.
    /// </summary>
    [TestFixture]
    public class CloudSyncTests : UnitTestBase
    {
        /// <summary>
        /// Shared by every test in the fixture: started once before the first and disposed after
        /// the last.
        /// </summary>
        WebApplication server;

        static async Task<WebApplication> StartServer(params string[] options)
        {
            // Port 0 lets the system pick a free port; extra options are appended, so
            // StartServer("--min-app-version", "1000.0.0") gives a server that refuses this app.
            var app = ApiServer.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(options).ToArray());
            await app.StartAsync();
            return app;
        }

        /// <summary>
        /// The app's files in a folder of this fixture's own, emptied for each test, so a sync's
        /// firmware download and cleanup touch no other test's files. Nothing is bundled.
        /// </summary>
        class FixtureFiles : IFileAccessHelper
        {
            /// <summary>
            /// A fixed temp path, so it is reused across runs; SetUp deletes and recreates it.
            /// </summary>
            public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cloud-sync-files");
            public string ExtractResource(string filename) => GetLocalPath(filename);
            public string GetLocalPath(string filename = null) => filename == null ? Folder : Path.Combine(Folder, filename);
            public string GetBundledPath(string filename = null) => GetLocalPath(filename);
            public IEnumerable<string> GetBundledFilesByExtension(string fileExtension) => new string[0];
            /// <summary>
            /// Gives bare file names, e.g. "firmware_image_raptor_0_19_0.bin" for "bin";
            /// Directory.GetFiles throws if the folder is missing, which SetUp rules out.
            /// </summary>
            public IEnumerable<string> GetExternalFilesByExtension(string fileExtension) =>
                Directory.GetFiles(Folder, "*." + fileExtension).Select(Path.GetFileName);
            public void DeleteFile(string file) => File.Delete(GetLocalPath(file));
        }

        /// <summary>
        /// After StartAsync the address carries the port actually bound rather than 0; a slash is
        /// appended to it.
        /// </summary>
        static string BaseUrl(WebApplication app) => app.Urls.First() + "/";

        [OneTimeSetUp]
        public async Task StartApi() => server = await StartServer();

        [OneTimeTearDown]
        public async Task StopApi() => await server.DisposeAsync();

        public override void RegisterDIAssets()
        {
            base.RegisterDIAssets();
            // The real HTTP clients, so the syncs in these tests reach the loopback server.
            container.Register<IOrganizationApi, OrganizationApi>(Lifestyle.Transient);
            container.Register<IUserApi, UserApi>(Lifestyle.Transient);
            container.Register<IFileAccessHelper, FixtureFiles>(Lifestyle.Singleton);
            // What the reminder's notifications go through (B6).
            container.Register<Android.Content.Context>(() => new Android.Content.ContextWrapper(), Lifestyle.Singleton);
        }

        /// <summary>
        /// The fake organisation exists only on the phone: it is created again as the page does,
        /// which queues it for the server.
        /// </summary>
        [SetUp]
        public void SetUp()
        {
            // Emptied before each test, so a firmware file found later was written by that test's
            // own sync.
            if (Directory.Exists(FixtureFiles.Folder))
            {
                Directory.Delete(FixtureFiles.Folder, true);
            }
            Directory.CreateDirectory(FixtureFiles.Folder);
            SetUpContainerWithCurrentOrganization(BaseUrl(server), "development");
            // Blocked on with Wait because SetUp is synchronous; the id is CurrentOrganizationId,
            // so the record made is the organisation the container was just set up with.
            Organizations.Create(new JObject { ["id"] = CurrentOrganizationId, ["name"] = "Cloud fleet" }).Wait();
        }

        OrganizationRepository Organizations => container.GetInstance<OrganizationRepository>();
        LocalForage LocalForage => container.GetInstance<LocalForage>();

        /// <summary>
        /// One battery wrapped in an array, the form LocalForage.SetItems takes; the identifier
        /// doubles as the barcode string.
        /// </summary>
        static JArray NewBattery(string id, string identifier) =>
            new JArray(new JObject { ["id"] = id, ["identifier"] = identifier, ["barcode_string"] = identifier });

        [Test]
        public async Task BatterySavedThroughLocalForageComesBackFromTheServerIntoAFreshOrganizationDatabase()
        {
            // A fresh GUID, since the one server serves every test of the fixture.
            var id = Guid.NewGuid().ToString();
            Assert.IsTrue(await LocalForage.SetItems("battery", NewBattery(id, "Cloud battery")));
            Assert.IsTrue(await SyncEngine.SyncAll());
            // The bulk pull named the server's firmware, which the sync then downloaded.
            Assert.AreEqual("0.19.0", AppStateHolder.LatestLatestAvailableFirmwareForOrg[CurrentOrganizationId]);
            Assert.IsTrue(File.Exists(Path.Combine(FixtureFiles.Folder, "firmware_image_raptor_0_19_0.bin")));

            // J17: the reset deletes the organisation's database; choosing the organisation again
            // opens a fresh one, which the bulk pull fills from the server.
            var orgId = CurrentOrganizationId;
            Assert.IsTrue(await container.GetInstance<ResetService>().ResetCurrentData());
            Assert.IsFalse(File.Exists(Path.Combine(Path.GetTempPath(), $"organization_{orgId}.db")));
            await container.GetInstance<AppStateService>().SetCurrentOrganizationId(orgId);
            // Still empty right after reopening, so the battery found below can only come from the
            // pull.
            Assert.IsEmpty(await LocalForage.GetItems("battery", new[] { id }));

            Assert.IsTrue(await SyncEngine.SyncAll());
            var pulled = (await LocalForage.GetItems("battery", new[] { id })).Cast<Battery>().Single();
            Assert.AreEqual("Cloud battery", pulled.Identifier);
        }

        [Test]
        public async Task UpgradeRequiredSetsTheAppOutOfDateAndStopsSyncAll()
        {
            var id = Guid.NewGuid().ToString();
            // Stored before any sync, so it stays queued while the server refuses this version.
            await LocalForage.SetItems("battery", NewBattery(id, "Queued battery"));
            var config = container.GetInstance<Config>();
            // await using disposes this second server at the end of the block, before Config is
            // pointed back at the shared one.
            await using (var oldAppsRefused = await StartServer("--min-app-version", "1000.0.0"))
            {
                await config.Load(new Config.Data { ApiHost = BaseUrl(oldAppsRefused), Environment = "development" });
                Assert.IsFalse(await SyncEngine.SyncAll());
            }
            Assert.IsTrue(AppStateHolder.LatestOutOfDate);

            // Back on a server that takes this version, the gate still holds and nothing is sent.
            await config.Load(new Config.Data { ApiHost = BaseUrl(server), Environment = "development" });
            Assert.IsFalse(await SyncEngine.SyncAll());
            // The battery's entry is still in the sync queue, and the server's reply holds no
            // battery.
            Assert.That((await CurrentOrgSyncRepository.FindAll()).Select(s => s.RecordId), Contains.Item(id));
            Assert.IsNull((await CurrentOrgApi.Get("Battery", id))["battery"]);
        }

        [Test]
        public async Task ServerErrorForOneRecordReachesFailedSyncStream()
        {
            // Collects every failed sync pushed on the stream while the subscription below is
            // alive.
            var failures = new List<Sync>();
            using ((await SyncEngine.FailedSyncStream()).Subscribe(failures.Add))
            {
                var taken = Guid.NewGuid().ToString();
                await LocalForage.SetItems("battery", NewBattery(taken, "On the server"));
                Assert.IsTrue(await SyncEngine.SyncAll());
                // Dropped on the phone only, then saved again: the app creates it a second time.
                await CurrentOrgModelRepositories.BatteryRepository.DeleteById(taken);
                var other = Guid.NewGuid().ToString();
                // Both records go in one SetItems: a second create of taken, which the server
                // already has, and a new record.
                await LocalForage.SetItems("battery", new JArray(NewBattery(taken, "Again")[0], NewBattery(other, "New")[0]));

                // SyncAll still reports success when one record is refused; the refusal goes to
                // the stream instead.
                Assert.IsTrue(await SyncEngine.SyncAll());

                var failure = failures.Single();
                // Single makes this exactly one failure, and it is the repeated create of taken;
                // the record other is not among the failures.
                Assert.AreEqual((taken, "Battery", "Create"), (failure.RecordId, failure.RecordType, failure.Action));
                Assert.IsNotNull(failure.FailureMessage["id"]);
                // The record saved alongside the failing one still reached the server.
                Assert.AreEqual("New", (string)(await CurrentOrgApi.Get("Battery", other))["battery"]["identifier"]);
            }
        }

        [Test]
        public async Task SessionAndOrganizationChangesReachTheHandlesAndTheServer()
        {
            // Pushes the organisation that SetUp queued, under the first session.
            Assert.IsTrue(await SyncEngine.SyncAll());
            var appState = container.GetInstance<AppStateService>();
            // A fresh address, so it is not one the shared server already knows from another test.
            var email = $"second-{Guid.NewGuid()}@example.com";
            await appState.SetUserInfo(new ApplicationState.UserSession { Email = email, Token = $"token-{Guid.NewGuid()}", Name = "Second" });

            // No id is given; the created organisation's Id is read back and used below.
            var created = await Organizations.Create(new JObject { ["name"] = "Second fleet" });
            Assert.IsTrue(await SyncEngine.SyncCurrentUser());
            // The server lists the organisations of the new e-mail only, with the membership it made.
            var orgs = await Organizations.FindAll();
            // Only the new organisation is listed; the one from SetUp, made under the first
            // session, is no longer among the local organisations.
            Assert.AreEqual(new[] { created.Id }, orgs.Select(o => o.Id));
            Assert.Greater(orgs.Single().MembershipId, 0);

            await appState.SetCurrentOrganizationId(created.Id);
            Assert.AreEqual(created.Id, (await Organizations.GetCurrent()).Id);
            Assert.AreEqual(created.Id, ((Api)CurrentOrgApi).Id);
            Assert.IsNotNull((await CurrentOrgApi.GetWithParams("Membership", new { organization_id = created.Id }))["users"]
                .SingleOrDefault(u => (string)u["email"] == email));

            await appState.InvalidateSession();
            Assert.IsNull(await Organizations.GetCurrentOrganizationId());
            Assert.IsNull(container.GetInstance<UserHandlesRepository>().FindCurrent());
            Assert.IsFalse(await SyncEngine.SyncAll());
        }

        [Test]
        public async Task InviteReachesTheServerUnderItsToken()
        {
            var invite = await container.GetInstance<InviteService>().SendInvite("guest@example.com");
            Assert.IsTrue(await SyncEngine.SyncAll());

            // The server is asked for the invite by its token, not its Id; ?[] turns a missing
            // invite into null, so the assert fails instead of throwing.
            Assert.AreEqual("guest@example.com", (string)(await CurrentOrgApi.Get("Invite", invite.Token))["invite"]?["email"]);
            Assert.IsNotNull(await CurrentOrgModelRepositories.InviteRepository.FindById(invite.Id));
        }

        [Test]
        public async Task TheLatestFirmwareIsTheOneSyncedForTheCurrentOrganization()
        {
            // This organisation's sync found 0.19.0; another organisation's bulk pull, done later, named 0.20.0.
            await AppStateHolder.UpdateState(state =>
            {
                state.LatestAvailableFirmwareForOrg = state.LatestAvailableFirmwareForOrg.SetItem(CurrentOrganizationId, "0.19.0");
                return state;
            }).Unwrap();
            // Set newer than the organisation's own entry: the assert shows the per-organisation
            // value is returned, not the newest overall.
            AppStateHolder.newestAvailableFirmwareversion = "0.20.0";

            Assert.AreEqual("0.19.0", container.GetInstance<BatteryTrackerFirmwareRepository>().GetLatestFirmwareVersionForOrg(CurrentOrganizationId));
        }

        [Test]
        public async Task AUserWithoutAMembershipIsStoredAsNoAdmin()
        {
            var id = Guid.NewGuid().ToString();
            var users = new JArray(new JObject { ["id"] = id, ["email"] = "member@example.com" });

            Assert.IsTrue(await CurrentOrgSyncEngine.UpdateTables(new JObject { ["users"] = users }));
            Assert.IsFalse((await CurrentOrgModelRepositories.UserRepository.FindById(id)).Admin);
        }

        [Test]
        public async Task APushRefusedAsOutOfDateDoesNotStopLaterPushes()
        {
            var id = Guid.NewGuid().ToString();
            var config = container.GetInstance<Config>();
            await using (var oldAppsRefused = await StartServer("--min-app-version", "1000.0.0"))
            {
                await config.Load(new Config.Data { ApiHost = BaseUrl(oldAppsRefused), Environment = "development" });
                await LocalForage.SetItems("battery", NewBattery(id, "Queued battery"));
                // The push itself throws on the refusing server, where SyncAll in
                // UpgradeRequiredSetsTheAppOutOfDateAndStopsSyncAll returned false.
                Assert.CatchAsync(() => CurrentOrgSyncEngine.SyncDirtyRecords());
            }

            await config.Load(new Config.Data { ApiHost = BaseUrl(server), Environment = "development" });
            // SyncDirtyRecords goes through once the server takes this version, though SyncAll
            // stays stopped after the same refusal in
            // UpgradeRequiredSetsTheAppOutOfDateAndStopsSyncAll.
            Assert.IsTrue(await CurrentOrgSyncEngine.SyncDirtyRecords());
            Assert.AreEqual("Queued battery", (string)(await CurrentOrgApi.Get("Battery", id))["battery"]["identifier"]);
        }

        [Test]
        public void AFirmwareFileThatIsNotWrittenWholeIsAnErrorAndIsNotKept()
        {
            // Bytes 1, 2, 3 are not a gzip stream, so reading this content fails with
            // InvalidDataException.
            var content = new StreamContent(new GZipStream(new MemoryStream(new byte[] { 1, 2, 3 }), CompressionMode.Decompress));
            // The file is looked for under this name in the folder passed to ReadAsFileAsync.
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = "firmware_image_raptor_0_20_0.bin" };

            Assert.ThrowsAsync<InvalidDataException>(() => content.ReadAsFileAsync(FixtureFiles.Folder));
            Assert.IsFalse(File.Exists(Path.Combine(FixtureFiles.Folder, "firmware_image_raptor_0_20_0.bin")));
        }

        /// <summary>
        /// The service the reminder's alarm starts (B6); Handle is what its IntentService does
        /// with one intent.
        /// </summary>
        class ReminderService : BackgroundNotificationService
        {
            /// <summary>
            /// Calls the protected handler directly with a null intent, which only a subclass can
            /// do.
            /// </summary>
            public void Handle() => OnHandleIntent(null);
        }

        [Test]
        public async Task TheReminderServiceHasSyncedAndNotifiedWhenItsIntentIsHandled()
        {
            FakeMaintenanceTask(FakeBattery(), act: t => t.DueDate = DateTime.Now);
            await InsertFakes();
            // What the app had stored when the alarm fired; the service starts from it.
            var stored = container.GetInstance<IAppStorage>();
            // The service reads its session, organisation and API host from this storage rather
            // than from the running app state.
            stored.UserSession = AppStateHolder.LatestUserSession;
            stored.CurrentOrganizationId = CurrentOrganizationId;
            stored.ApiHost = BaseUrl(server);

            using (var console = new CapturedConsole())
            {
                // The service gets this test's container through its container field, so it syncs
                // against the shared server.
                new ReminderService { container = container }.Handle();
                // One printed line carries the notification text as a JSON field, with the count
                // of tasks due.
                Assert.That(console.CompleteLines(), Has.Some.Contains("\"text\":\"1 task due today\""));
            }
        }
    }
}
