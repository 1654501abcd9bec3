/*
 * Holds one snapshot of the app's tracker, Bluetooth, organization, session, app-version and
 * firmware data as eighteen properties set through a single constructor. AppStateHolder exposes
 * each property as its own stream and some as latest-value readers, and it resets the
 * organization, session and update-time fields.
 */
using System;
using System.Collections.Immutable;
using Plugin.BLE.Abstractions.Contracts;
using static PelsaRix.ApplicationState;

namespace PelsaRix
{
    /// <summary>
    /// Value type whose setters are private, so a changed state means a new AppState. The
    /// collections are immutable types, so copies can share them without one copy's changes
    /// reaching another. default(AppState) leaves every collection and string null, the bools false
    /// and NotificationTime at DateTime.MinValue.
    /// </summary>
    public struct AppState
    {
        public string FocusedTracker { get; private set; }
        public bool BluetoothPaused { get; private set; }
        /// <summary>
        /// Nothing here stops a serial number from appearing both in this list and in the busy
        /// list.
        /// </summary>
        public ImmutableList<string> AvailableTrackersSerialNumbers { get; private set; }
        public ImmutableList<string> BusyTrackersSerialNumbers { get; private set; }
        public bool AppIsInBackground { get; private set; }
        public BluetoothState BluetoothState { get; private set; }
        public ImmutableDictionary<string, WorkStatus> TrackerWorkStatus { get; private set; }
        public string CurrentOrganizationId { get; private set; }
        public UserSession UserSession { get; private set; }
        public DateTime NotificationTime { get; private set; }
        public bool OutOfDate { get; private set; }
        public bool AllowBluetoothRecommendation { get; private set; }
        public IAppVersion AppVersion { get; private set; }
        public string RecommendedAppVersion { get; private set; }
        public string ApiHost { get; private set; }
        /// <summary>
        /// AppStateHolder.ResetOrganization removes entries from this dictionary by organization
        /// id, and Reset replaces it with an empty dictionary.
        /// </summary>
        public ImmutableDictionary<string, DateTime> LastUpdatedTimes { get; private set; }
        public ImmutableDictionary<string, string> LatestAvailableFirmwareForOrg { get; private set; }
        /// <summary>
        /// This is separate from AppStateHolder.newestAvailableFirmwareversion, which lives outside
        /// the state, so setting one never updates the other.
        /// </summary>
        public string LatestGenerallyAvailableFirmwareVersion { get; private set; }

        /// <summary>
        /// Every field must be supplied. Arguments are stored as given, with no null checks.
        /// </summary>
        public AppState(
            string focusedTracker,
            bool bluetoothPaused,
            ImmutableList<string> availableTrackersSerialNumbers,
            ImmutableList<string> busyTrackersSerialNumbers,
            bool appIsInBackground,
            BluetoothState bluetoothState,
            ImmutableDictionary<string, WorkStatus> trackerWorkStatus,
            string currentOrganizationId,
            UserSession userSession,
            DateTime notificationTime,
            bool outOfDate,
            bool allowBluetoothRecommendation,
            IAppVersion appVersion,
            string recommendedAppVersion,
            string apiHost,
            ImmutableDictionary<string, DateTime> lastUpdatedTimes,
            ImmutableDictionary<string, string> latestAvailableFirmwareForOrg,
            string latestGenerallyAvailableFirmwareVersion
        ) {
            // Adding a property means adding a parameter and an assignment here, or the new field
            // keeps its default in every constructed state.
            FocusedTracker = focusedTracker;
            BluetoothPaused = bluetoothPaused;
            AvailableTrackersSerialNumbers = availableTrackersSerialNumbers;
            BusyTrackersSerialNumbers = busyTrackersSerialNumbers;
            AppIsInBackground = appIsInBackground;
            BluetoothState = bluetoothState;
            TrackerWorkStatus = trackerWorkStatus;
            // Arguments are positional and many share the string type, so swapping
            // currentOrganizationId, recommendedAppVersion or apiHost at a call site still
            // compiles and stores the values in the wrong fields.
            CurrentOrganizationId = currentOrganizationId;
            UserSession = userSession;
            NotificationTime = notificationTime;
            OutOfDate = outOfDate;
            AllowBluetoothRecommendation = allowBluetoothRecommendation;
            AppVersion = appVersion;
            RecommendedAppVersion = recommendedAppVersion;
            ApiHost = apiHost;
            // LastUpdatedTimes is stored as given, so passing null makes a later ResetOrganization
            // fail when it calls Remove on it.
            LastUpdatedTimes = lastUpdatedTimes;
            LatestAvailableFirmwareForOrg = latestAvailableFirmwareForOrg;
            LatestGenerallyAvailableFirmwareVersion = latestGenerallyAvailableFirmwareVersion;
        }
	}
}
