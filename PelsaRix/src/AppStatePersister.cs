using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace PelsaRix
{
    /// <summary>
    /// Writes every change of the persisted parts of the app state to IAppStorage, so that
    /// AppStateUtils can restore them after a restart: organization, session, API host,
    /// recommended app version, Bluetooth recommendation flag, the session's notification time,
    /// last-updated times and firmware versions. Created once the state has been rehydrated; the
    /// state it sees on subscribing is the stored one and is not written again.
    /// </summary>
    public class AppStatePersister
    {
        readonly IAppStorage appStorage;
        readonly IDisposable subscription;
        AppState? previousState;

        public AppStatePersister(AppStateHolder appStateHolder, IAppStorage appStorage)
        {
            this.appStorage = appStorage;
            subscription = appStateHolder.Project(state => state).Subscribe(StateChanged);
        }

        void StateChanged(AppState state)
        {
            var previous = previousState;
            previousState = state;
            if (previous == null)
            {
                return;
            }

            try
            {
                Persist(previous.Value, state);
            }
            catch (Exception e)
            {
                Console.WriteLine($"ERROR: Could not persist app state: {e}");
            }
        }

        void Persist(AppState previous, AppState state)
        {
            if (state.CurrentOrganizationId != previous.CurrentOrganizationId)
            {
                appStorage.CurrentOrganizationId = state.CurrentOrganizationId;
            }
            if (state.ApiHost != previous.ApiHost)
            {
                appStorage.ApiHost = state.ApiHost;
            }
            if (state.RecommendedAppVersion != previous.RecommendedAppVersion)
            {
                appStorage.RecommendedAppVersion = state.RecommendedAppVersion;
            }
            if (!Equals(state.UserSession, previous.UserSession))
            {
                appStorage.UserSession = state.UserSession;
            }
            if (state.AllowBluetoothRecommendation != previous.AllowBluetoothRecommendation)
            {
                appStorage.AllowBluetoothRecommendation = state.AllowBluetoothRecommendation;
            }
            // The time is kept per user, so it is written only while a session is set, under that
            // session's token.
            if (state.NotificationTime != previous.NotificationTime && !string.IsNullOrEmpty(state.UserSession?.Token))
            {
                appStorage.SetNotificationTime(state.UserSession.Token, state.NotificationTime);
            }
            if (state.LatestGenerallyAvailableFirmwareVersion != previous.LatestGenerallyAvailableFirmwareVersion)
            {
                appStorage.LatestGenerallyAvailableFirmwareVersion = state.LatestGenerallyAvailableFirmwareVersion;
            }
            if (state.LastUpdatedTimes != previous.LastUpdatedTimes)
            {
                PersistLastUpdatedTimes(previous.LastUpdatedTimes, state.LastUpdatedTimes);
            }
            if (state.LatestAvailableFirmwareForOrg != previous.LatestAvailableFirmwareForOrg)
            {
                foreach (var pair in Changed(previous.LatestAvailableFirmwareForOrg, state.LatestAvailableFirmwareForOrg))
                {
                    appStorage.SetLatestAvailableFirmwareForOrganization(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// IAppStorage cannot delete an entry, so a removed organization is written as
        /// DateTime.MinValue, which AppStateUtils skips when rehydrating.
        /// </summary>
        void PersistLastUpdatedTimes(ImmutableDictionary<string, DateTime> previous, ImmutableDictionary<string, DateTime> current)
        {
            foreach (var pair in Changed(previous, current))
            {
                appStorage.SetLastUpdatedTimeForOrganization(pair.Key, pair.Value);
            }
            if (previous != null)
            {
                foreach (var org in previous.Keys)
                {
                    if (current == null || !current.ContainsKey(org))
                    {
                        appStorage.SetLastUpdatedTimeForOrganization(org, DateTime.MinValue);
                    }
                }
            }
        }

        static IEnumerable<KeyValuePair<string, T>> Changed<T>(ImmutableDictionary<string, T> previous, ImmutableDictionary<string, T> current)
        {
            if (current == null)
            {
                yield break;
            }
            foreach (var pair in current)
            {
                if (previous == null || !previous.TryGetValue(pair.Key, out var old) || !Equals(old, pair.Value))
                {
                    yield return pair;
                }
            }
        }
    }
}
