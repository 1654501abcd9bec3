using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// Loads the persisted parts of the app state from IAppStorage into the state holder (at
    /// start, and for the parts that depend on a newly chosen session or organization).
    /// AppStatePersister writes them back.
    /// </summary>
    public class AppStateUtils
    {
        /// <summary>
        /// The key AppStorage keeps the generally available firmware under, in the same group as
        /// the per-organization versions.
        /// </summary>
        const string GenerallyAvailableFirmwareKey = "default";

        readonly AppStateHolder appStateHolder;
        readonly IAppStorage appStorage;
        readonly IAppVersion appVersion;

        public AppStateUtils(AppStateHolder appStateHolder, IAppStorage appStorage, IAppVersion appVersion)
        {
            this.appStateHolder = appStateHolder;
            this.appStorage = appStorage;
            this.appVersion = appVersion;
        }

        /// <summary>
        /// Restores session, organization, API host, recommended app version, the Bluetooth
        /// recommendation flag, the session's notification time, the last-updated times and the
        /// firmware versions, and sets the running app's version. The generally available firmware
        /// is the bundled version; the stored one is used only when nothing is bundled.
        /// </summary>
        public async Task RehydrateAppStateHolder(string bundledFirmwareVersion)
        {
            var session = appStorage.UserSession;
            var notificationTime = NotificationTimeFor(session);
            // The storage migration writes an empty id for "no organization", which the app
            // holds as null.
            var organizationId = string.IsNullOrEmpty(appStorage.CurrentOrganizationId) ? null : appStorage.CurrentOrganizationId;
            var apiHost = appStorage.ApiHost;
            var recommendedAppVersion = appStorage.RecommendedAppVersion;
            var allowBluetoothRecommendation = appStorage.AllowBluetoothRecommendation;
            var generallyAvailableFirmware = string.IsNullOrEmpty(bundledFirmwareVersion)
                ? appStorage.LatestGenerallyAvailableFirmwareVersion
                : bundledFirmwareVersion;
            // A time of DateTime.MinValue is what AppStatePersister writes for an organization
            // whose entry was removed, so it counts as absent.
            var lastUpdatedTimes = appStorage.LastUpdatedTimesForOrganizations()
                .Where(pair => pair.Value != DateTime.MinValue)
                .ToImmutableDictionary();
            var firmwareForOrgs = appStorage.LatestAvailableFirmwareForOrganizations()
                .Where(pair => pair.Key != GenerallyAvailableFirmwareKey && !string.IsNullOrEmpty(pair.Value))
                .ToImmutableDictionary();

            await appStateHolder.UpdateState(state =>
            {
                state.UserSession = session;
                state.NotificationTime = notificationTime;
                state.CurrentOrganizationId = organizationId;
                state.ApiHost = apiHost;
                state.RecommendedAppVersion = recommendedAppVersion ?? state.RecommendedAppVersion;
                state.AllowBluetoothRecommendation = allowBluetoothRecommendation;
                state.AppVersion = appVersion;
                state.LatestGenerallyAvailableFirmwareVersion = generallyAvailableFirmware ?? state.LatestGenerallyAvailableFirmwareVersion;
                state.LastUpdatedTimes = lastUpdatedTimes;
                state.LatestAvailableFirmwareForOrg = firmwareForOrgs;
                return state;
            }).Unwrap().ConfigureAwait(false);

            SetNewestFirmwareFor(organizationId);
        }

        /// <summary>
        /// Sets the session together with the notification time stored for it (10:00 when none
        /// is stored).
        /// </summary>
        public async Task SetUserSessionAndRehydrate(ApplicationState.UserSession session)
        {
            var notificationTime = NotificationTimeFor(session);

            await appStateHolder.UpdateState(state =>
            {
                state.UserSession = session;
                state.NotificationTime = notificationTime;
                return state;
            }).Unwrap().ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the current organization and makes its latest known firmware version the one a
        /// firmware update installs.
        /// </summary>
        public async Task SetCurrentOrgAndRehydrate(string orgId)
        {
            await appStateHolder.UpdateState(state =>
            {
                state.CurrentOrganizationId = orgId;
                return state;
            }).Unwrap().ConfigureAwait(false);

            SetNewestFirmwareFor(orgId);
        }

        DateTime NotificationTimeFor(ApplicationState.UserSession session)
        {
            var defaultTime = AppStateBuilder.DefaultNotificationTime();
            if (string.IsNullOrEmpty(session?.Token))
            {
                return defaultTime;
            }
            return appStorage.GetNotificationTime(session.Token, defaultTime);
        }

        void SetNewestFirmwareFor(string orgId)
        {
            if (orgId != null &&
                appStateHolder.LatestLatestAvailableFirmwareForOrg.TryGetValue(orgId, out var version))
            {
                appStateHolder.newestAvailableFirmwareversion = version;
            }
        }
    }
}
