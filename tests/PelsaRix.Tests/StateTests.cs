/*
 * Sets the user session, organization, API host, notification time and several state values, then
 * builds a second container over the same Storage. Rehydrating in that container must bring each
 * value back. AppStatePersister is resolved before the changes are made; it writes them. The first
 * rehydration, over empty storage, leaves LatestOrganizationId null.
 */
using System;
using System.Threading.Tasks;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// The app state kept across a restart (B9): AppStatePersister writes it, and the next start's
    /// AppStateUtils.RehydrateAppStateHolder reads it back.
    /// </summary>
    public class StateTests : UnitTestBase
    {
        [Test]
        public async Task PersistedStateComesBackInANewContainer()
        {
            SetUpContainerWithCurrentOrganization();
            var orgId = CurrentOrganizationId;
            // The first start, as App.SetUpStateSystem does it: nothing stored yet.
            await container.GetInstance<AppStateUtils>().RehydrateAppStateHolder("0.19.0");
            Assert.IsNull(AppStateHolder.LatestOrganizationId);
            // Resolved only to create the persister; the instance is not kept.
            container.GetInstance<AppStatePersister>();

            var session = new ApplicationState.UserSession { Email = "anna@example.com", Token = "token-anna", Name = "Anna" };
            var synced = new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            var appState = container.GetInstance<AppStateService>();
            await appState.SetUserInfo(session);
            await appState.SetCurrentOrganizationId(orgId);
            // The host is loaded without a trailing slash; the restored ApiHost ends with one.
            await container.GetInstance<Config>().Load(new Config.Data { ApiHost = "http://127.0.0.1:5099", Environment = "test" });
            // Only the time of day matters: the check compares TimeOfDay.
            await container.GetInstance<NotificationService>().SetNotificationTime(new DateTime(1, 1, 1, 7, 30, 0));
            // UpdateState yields a task of a task; Unwrap waits for the inner one, so the update
            // has been applied before the restart. The per-organization maps are replaced through
            // SetItem.
            await AppStateHolder.UpdateState(state =>
            {
                state.RecommendedAppVersion = "2.1.0";
                state.LastUpdatedTimes = state.LastUpdatedTimes.SetItem(orgId, synced);
                state.LatestAvailableFirmwareForOrg = state.LatestAvailableFirmwareForOrg.SetItem(orgId, "0.19.0");
                return state;
            }).Unwrap();

            // The next start: a new container over the same stored values.
            var storage = Storage;
            RegisterDIAssets();
            container.RegisterInstance(storage);
            await container.GetInstance<AppStateUtils>().RehydrateAppStateHolder("0.19.0");

            var restored = AppStateHolder.LatestState;
            // The null-conditional makes a missing session fail this assertion instead of throwing
            // NullReferenceException.
            Assert.AreEqual(session.Token, restored.UserSession?.Token);
            Assert.AreEqual(session.Email, restored.UserSession.Email);
            Assert.AreEqual(orgId, restored.CurrentOrganizationId);
            Assert.AreEqual("http://127.0.0.1:5099/", restored.ApiHost);
            Assert.AreEqual("2.1.0", restored.RecommendedAppVersion);
            Assert.AreEqual(new TimeSpan(7, 30, 0), restored.NotificationTime.TimeOfDay);
            Assert.AreEqual(synced, restored.LastUpdatedTimes[orgId]);
            Assert.AreEqual("0.19.0", restored.LatestAvailableFirmwareForOrg[orgId]);
            // The organization's firmware version is also exposed through these two other members.
            Assert.AreEqual("0.19.0", AppStateHolder.newestAvailableFirmwareversion);
            Assert.AreEqual("0.19.0", restored.LatestGenerallyAvailableFirmwareVersion);
        }
    }
}
