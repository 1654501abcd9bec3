/*
 * Publishes app-wide state as observable streams and as synchronous snapshots, and offers two ways
 * to clear session data. Each stream passes a field selector to the base holder's Project, and
 * each Latest property reads the same field from LatestState without subscribing. Both reset
 * methods change state only through UpdateState: they pass a lambda that edits the given state and
 * returns it. Because the collections are immutable, every change builds a new collection and
 * assigns it back to the state.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Immutable;
using Plugin.BLE.Abstractions.Contracts;
using static PelsaRix.ApplicationState;

namespace PelsaRix
{
    public class AppStateHolder : StateHolder<AppState, AppStateBuilder>
    {
        /// <summary>
        /// Each stream is a projection of one field of the shared state, so all streams reflect the
        /// same underlying updates.
        /// </summary>
        public IObservable<string> FocusedTracker => Project(state => state.FocusedTracker);
        public IObservable<bool> BluetoothPaused => Project(state => state.BluetoothPaused);
        public IObservable<ImmutableList<string>> AvailableTrackersSerialNumbers => Project(state => state.AvailableTrackersSerialNumbers);
        public IObservable<ImmutableList<string>> BusyTrackersSerialNumbers => Project(state => state.BusyTrackersSerialNumbers);
        public IObservable<bool> AppIsInBackground => Project(state => state.AppIsInBackground);
        public IObservable<BluetoothState> BluetoothState => Project(state => state.BluetoothState);
        public IObservable<ImmutableDictionary<string, WorkStatus>> TrackerWorkStatus => Project(state => state.TrackerWorkStatus);

        public IObservable<bool> OutOfDate => Project(state => state.OutOfDate);
        public IObservable<bool> AllowBluetoothRecommendation => Project(state => state.AllowBluetoothRecommendation);
        public IObservable<IAppVersion> AppVersion => Project(state => state.AppVersion);
        public IObservable<string> ApiHost => Project(state => state.ApiHost);
        public IObservable<string> CurrentOrganizationId => Project(state => state.CurrentOrganizationId);
        public IObservable<UserSession> UserSession => Project(state => state.UserSession);
        public IObservable<DateTime> NotificationTime => Project(state => state.NotificationTime);
        public IObservable<string> RecommendedAppVersion => Project(state => state.RecommendedAppVersion);
        public IObservable<ImmutableDictionary<string, DateTime>> LastUpdatedTimes => Project(state => state.LastUpdatedTimes);
        public IObservable<ImmutableDictionary<string, string>> LatestAvailableFirmwareForOrg => Project(state => state.LatestAvailableFirmwareForOrg);
        public IObservable<string> LatestGenerallyAvailableFirmwareVersion => Project(state => state.LatestGenerallyAvailableFirmwareVersion);

        #region Latest Values

        /// <summary>
        /// These read the current snapshot at the moment of the call, for code that needs a value
        /// now rather than a subscription.
        /// </summary>
        public string LatestOrganizationId => LatestState.CurrentOrganizationId;
        public bool LatestOutOfDate => LatestState.OutOfDate;
        public UserSession LatestUserSession => LatestState.UserSession;
        public DateTime LatestNotificationTime => LatestState.NotificationTime;
        public bool LatestAllowBluetoothRecommendation => LatestState.AllowBluetoothRecommendation;
        public IAppVersion LatestAppVersion => LatestState.AppVersion;
        public string LatestApiHost => LatestState.ApiHost;
        public string LatestRecommendedAppVersion => LatestState.RecommendedAppVersion;
        public ImmutableDictionary<string, DateTime> LatestLastUpdatedTimes => LatestState.LastUpdatedTimes;
        public ImmutableDictionary<string, string> LatestLatestAvailableFirmwareForOrg => LatestState.LatestAvailableFirmwareForOrg;
        public string LatestLatestGenerallyAvailableFirmwareVersion => LatestState.LatestGenerallyAvailableFirmwareVersion;

        #endregion

        /// <summary>
        /// This is a plain auto-property outside the held state, so setting it never reaches any
        /// stream and is not cleared by either reset.
        /// </summary>
        public string newestAvailableFirmwareversion { get; set; }

		/// <summary>
		/// Only this organization's timestamp is dropped; timestamps of other organizations and the
		/// user session are kept.
		/// </summary>
		public async Task ResetOrganization(string organizationId)
        {
            // UpdateState's result is unwrapped before awaiting so the caller resumes only after
            // the inner update task finishes, not just the outer one.
            await UpdateState(state =>
            {
				state.CurrentOrganizationId = null;
                // Remove returns a new dictionary, so the result must be assigned back; a key that
                // is not present leaves the entries unchanged.
                state.LastUpdatedTimes = state.LastUpdatedTimes.Remove(organizationId);
                return state;
            }).Unwrap();
        }
        
        /// <summary>
        /// Clears the organization, session, recommendation flag and every stored timestamp;
        /// firmware, host, version and tracker fields are left as they were.
        /// </summary>
        public async Task Reset()
        {
            await UpdateState(state =>
            {
                state.CurrentOrganizationId = null;
                state.UserSession = null;
                state.AllowBluetoothRecommendation = false;
                state.LastUpdatedTimes = ImmutableDictionary.Create<string, DateTime>();
                return state;
            }).Unwrap();
        }
    }
}
