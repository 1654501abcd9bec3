/*
 * Holds every field of an AppState as a public, writable field, so a new immutable state can be
 * made by changing a few fields and calling Build. A builder is filled in one of two ways:
 * InitializeFrom copies all fields from an existing state, and DefaultState returns a default
 * state and also writes those same defaults into the builder. Build passes the fields to the
 * AppState constructor by position. Because the builder is a struct, a copy passed by value
 * changes independently of the original.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;

namespace PelsaRix
{
    /// <summary>
    /// Mutable builder used to create a new <see cref="AppState"/> from an existing one or from the defaults.
    /// </summary>
    public struct AppStateBuilder : IHeldStateBuilder<AppState, AppStateBuilder>
    {
        /// <summary>
        /// A builder made with default(AppStateBuilder) holds null in every reference field, false
        /// in the flags and DateTime.MinValue in NotificationTime. Calling Build before
        /// InitializeFrom or DefaultState hands those values straight to AppState.
        /// </summary>
        public string FocusedTracker;
        public bool BluetoothPaused;
        public ImmutableList<string> AvailableTrackersSerialNumbers;
        public ImmutableList<string> BusyTrackersSerialNumbers;
        public bool AppIsInBackground;
        public BluetoothState BluetoothState;
        public ImmutableDictionary<string, WorkStatus> TrackerWorkStatuses;
        public string CurrentOrganizationId;
        public ApplicationState.UserSession UserSession;
        public DateTime NotificationTime;
        public bool OutOfDate;
        public bool AllowBluetoothRecommendation;
        public IAppVersion AppVersion;
        public string RecommendedAppVersion;
        public string ApiHost;
        public ImmutableDictionary<string, DateTime> LastUpdatedTimes;
        public ImmutableDictionary<string, string> LatestAvailableFirmwareForOrg;
        public string LatestGenerallyAvailableFirmwareVersion;


        public AppState Build()
        {
            // The arguments are positional. Swapping two of the same type, such as the string
            // fields or the two ImmutableList fields, would still compile but would fill the wrong
            // properties.
            return new AppState(FocusedTracker,
                                BluetoothPaused,
                                AvailableTrackersSerialNumbers,
                                BusyTrackersSerialNumbers,
                                AppIsInBackground,
                                BluetoothState,
                                TrackerWorkStatuses,
                                CurrentOrganizationId,
                                  UserSession,
                                  NotificationTime,
                                  OutOfDate,
                                  AllowBluetoothRecommendation,
                                  AppVersion,
                                  RecommendedAppVersion,
                                  ApiHost,
                                  LastUpdatedTimes,
                                  LatestAvailableFirmwareForOrg,
                                  LatestGenerallyAvailableFirmwareVersion);
        }

        /// <summary>
        /// The collections are immutable, so an edit has to assign a new one back, for example
        /// AvailableTrackersSerialNumbers = AvailableTrackersSerialNumbers.Add(serial).
        /// </summary>
        public void InitializeFrom(AppState appState)
        {
            FocusedTracker = appState.FocusedTracker;
            BluetoothPaused = appState.BluetoothPaused;
            AvailableTrackersSerialNumbers = appState.AvailableTrackersSerialNumbers;
            BusyTrackersSerialNumbers = appState.BusyTrackersSerialNumbers;
            AppIsInBackground = appState.AppIsInBackground;
            BluetoothState = appState.BluetoothState;
            TrackerWorkStatuses = appState.TrackerWorkStatus;
            CurrentOrganizationId = appState.CurrentOrganizationId;
            UserSession = appState.UserSession;
            NotificationTime = appState.NotificationTime;
            AllowBluetoothRecommendation = appState.AllowBluetoothRecommendation;
            AppVersion = appState.AppVersion;
            OutOfDate = appState.OutOfDate;
            RecommendedAppVersion = appState.RecommendedAppVersion;
            ApiHost = appState.ApiHost;
            LastUpdatedTimes = appState.LastUpdatedTimes;
            LatestAvailableFirmwareForOrg = appState.LatestAvailableFirmwareForOrg;
            LatestGenerallyAvailableFirmwareVersion = appState.LatestGenerallyAvailableFirmwareVersion;
        }

        public AppState DefaultState()
        {
            // Each argument is an assignment, so the builder's own field gets the default value as
            // it is passed on. FocusedTracker defaults to string.Empty, which
            // HighestPriorityTracker treats as no focus, while CurrentOrganizationId stays null.
            return new AppState(FocusedTracker = string.Empty,
                BluetoothPaused = false,
                AvailableTrackersSerialNumbers = ImmutableList.Create<string>(),
                BusyTrackersSerialNumbers = ImmutableList.Create<string>(),
                AppIsInBackground = false,
                BluetoothState = BluetoothState.Off,
                TrackerWorkStatuses = ImmutableDictionary<string, WorkStatus>.Empty,
                CurrentOrganizationId = default(string),
                UserSession = default(ApplicationState.UserSession),
                NotificationTime = DefaultNotificationTime(),
                OutOfDate = false,
                AllowBluetoothRecommendation = false,
                AppVersion = default(IAppVersion),
                RecommendedAppVersion = "",
                ApiHost = default(string),
                LastUpdatedTimes = ImmutableDictionary<string, DateTime>.Empty,
                LatestAvailableFirmwareForOrg = ImmutableDictionary<string, string>.Empty,
                LatestGenerallyAvailableFirmwareVersion = string.Empty                
            );
        }

        public static DateTime DefaultNotificationTime()
        {
            // The date part is DateTime's earliest day, 1 January of year 1, so only the 10:00
            // time of day differs from the minimum; Kind is Unspecified.
            return new DateTime(1, 1, 1, 10, 00, 0);
        }

    }
}
