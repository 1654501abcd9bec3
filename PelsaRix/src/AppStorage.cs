/*
 * A typed wrapper over IPersistentStorage that maps each app setting to a fixed group-and-key
 * pair, so callers use plain properties instead of string lookups. Most settings live in the
 * "ApplicationState" group. Per-organization values use the organization id as the key inside a
 * shared group, and notification times use a group name built from the user token. Nothing is
 * cached here: every get and set goes straight to the injected storage.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace PelsaRix {
    public class AppStorage : IAppStorage {
        IPersistentStorage persistentStorage { get; }

        public AppStorage(IPersistentStorage persistentStorage) {
            this.persistentStorage = persistentStorage;
        }

        public string CurrentOrganizationId {
            get => persistentStorage.Get("ApplicationState", "CurrentOrganizationId");
            set => persistentStorage.Set("ApplicationState", "CurrentOrganizationId", value);
        }

        public string ApiHost {
            get => persistentStorage.Get("ApplicationState", "ApiHost");
            set => persistentStorage.Set("ApplicationState", "ApiHost", value);
        }

        public string RecommendedAppVersion {
            get => persistentStorage.Get("ApplicationState", "RecommendedAppVersion");
            set => persistentStorage.Set("ApplicationState", "RecommendedAppVersion", value);
        }

        /// <summary>
        /// Assigning null deletes the stored entry instead of writing a null value.
        /// </summary>
        public ApplicationState.UserSession UserSession {
            get => persistentStorage.Get<ApplicationState.UserSession>("ApplicationState", "UserSession");
            set {
                if (value == null) {
                    persistentStorage.Delete("ApplicationState", "UserSession");
                }
                else {
                    persistentStorage.Set<ApplicationState.UserSession>("ApplicationState", "UserSession", value);
                }
            }
        }

        public bool AllowBluetoothRecommendation {
            get => persistentStorage.Get<bool>("ApplicationState", "AllowBluetoothRecommendation", true);  // Defaults to true
            set => persistentStorage.Set<bool>("ApplicationState", "AllowBluetoothRecommendation", value);
        }

        public bool RequestedNotificationPermission {
            // Unlike the other flags, this one is kept in the "DeviceSettings" group.
            get => persistentStorage.Get<bool>("DeviceSettings", "RequestedNotificationPermission");
            set => persistentStorage.Set<bool>("DeviceSettings", "RequestedNotificationPermission", value);
        }
        
        /// <summary>
        /// An empty stored string is reported as null, so callers only need to check for null. The
        /// setter writes the value as given.
        /// </summary>
        public string LatestGenerallyAvailableFirmwareVersion {
            get {
                var raw = persistentStorage.Get("latestAvailableFirmware", "default");
                return raw == "" ? null : raw;
            }
            set => persistentStorage.Set("latestAvailableFirmware", "default", value);
        }

        /// <summary>
        /// Returns the whole "latestAvailableFirmware" group, the same group where
        /// LatestGenerallyAvailableFirmwareVersion keeps its "default" key.
        /// </summary>
        public Dictionary<string, string> LatestAvailableFirmwareForOrganizations() => persistentStorage.GetGroup("latestAvailableFirmware");
        public void SetLatestAvailableFirmwareForOrganization(string org, string version) => persistentStorage.Set("latestAvailableFirmware", org, version);

        /// <summary>
        /// The group name embeds the user token, so each user keeps a separate time. For example,
        /// token "u1" gives the group "u1:NotificationSettings".
        /// </summary>
        public void SetNotificationTime(string userToken, DateTime time) => persistentStorage.Set<DateTime>($"{userToken}:NotificationSettings", "notificationTime", time);
        /// <summary>
        /// defaultTime goes in the third argument, the same slot AllowBluetoothRecommendation uses
        /// for its default.
        /// </summary>
        public DateTime GetNotificationTime(string userToken, DateTime defaultTime) => persistentStorage.Get<DateTime>($"{userToken}:NotificationSettings", "notificationTime", defaultTime);

        /// <summary>
        /// Keyed by organization id in the "lastUpdated" group. LastUpdatedTimesForOrganizations
        /// reads every entry of that group back as DateTime values.
        /// </summary>
        public void SetLastUpdatedTimeForOrganization(string org, DateTime time) => persistentStorage.Set<DateTime>("lastUpdated", org, time);

        public Dictionary<string, DateTime> LastUpdatedTimesForOrganizations() => persistentStorage.GetGroup<DateTime>("lastUpdated");
    }
}
