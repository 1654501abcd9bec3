/*
 * Settings store contract with plain get/set properties for session, host, version and permission
 * flags. Per-organization maps keyed by org string hold latest firmware versions and last update
 * times. Notification times are kept per user token, and reading one takes a defaultTime argument.
 */
using System;
using System.Collections.Generic;
using PelsaRix;

namespace PelsaRix {
    public interface IAppStorage {
        string CurrentOrganizationId { get; set; }
        string ApiHost { get; set; }
        string RecommendedAppVersion { get; set; }
        ApplicationState.UserSession UserSession { get; set; }
        bool AllowBluetoothRecommendation { get; set; }
        bool RequestedNotificationPermission { get; set; }
        string LatestGenerallyAvailableFirmwareVersion { get; set; }
        /// <summary>
        /// Returns organization-to-version pairs; individual entries are written through
        /// SetLatestAvailableFirmwareForOrganization.
        /// </summary>
        Dictionary<string, string> LatestAvailableFirmwareForOrganizations();
        void SetLatestAvailableFirmwareForOrganization(string org, string version);
        void SetNotificationTime(string userToken, DateTime time);
        DateTime GetNotificationTime(string userToken, DateTime defaultTime);
        void SetLastUpdatedTimeForOrganization(string org, DateTime time);
        Dictionary<string, DateTime> LastUpdatedTimesForOrganizations();
    }
}
