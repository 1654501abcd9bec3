/*
 * Exposes app, session and device state to the web layer, mostly by forwarding to injected
 * services. Callbacks return a single value wrapped in a task, while events return observables
 * that keep emitting. Reads of shared state take the current value from an AppStateHolder
 * observable or property, and writes go through its UpdateState and Reset. Session and
 * organization changes go through AppStateUtils, which stores the new value and rehydrates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.BLE;
using Plugin.Connectivity;
using Dalrador.SemVer;
using Xamarin.Forms;

namespace PelsaRix
{
    [HasWebCallbacks]
    public class AppStateService
    {

        INavigation navigation { get; }
        ISettings settings { get; }
        IAppVersion appVersion { get; }
        AppStateHolder appStateHolder { get; }
        BatteryTrackerService batteryTrackerService { get; }
        ConnectionOverseer connectionOverseer { get; }
        SyncEngine syncEngine { get; }
        readonly BackgroundManager backgroundManager;
        readonly AppStateUtils appStateUtils;

        public AppStateService(
            INavigation navigation,
            ISettings settings,
            IAppVersion appVersion,
            AppStateHolder appStateHolder,
            BatteryTrackerService batteryTrackerService,
            ConnectionOverseer connectionOverseer,
            BackgroundManager backgroundManager,
            SyncEngine syncEngine,
            AppStateUtils appStateUtils
        )
        {
            this.navigation = navigation;
            this.settings = settings;
            this.appVersion = appVersion;
            this.appStateHolder = appStateHolder;
            this.batteryTrackerService = batteryTrackerService;
            this.syncEngine = syncEngine;
            this.connectionOverseer = connectionOverseer;
            this.backgroundManager = backgroundManager;
            this.appStateUtils = appStateUtils;
        }


        [WebCallback]
        public Task<bool> CloseApp()
            => navigation.CloseApp();


        [WebCallback]
        public Task<bool> OpenExternal(string url)
        {
            // An unparsable url reports false, so the web side can tell a rejected link from one
            // that was opened.
            Uri uriPath = null;

            try
            {
                // The Uri constructor throws on null, relative or malformed input, and the catch
                // below turns each of those into false.
                uriPath = new Uri(url);
            }
            catch
            {
                return Task.FromResult(false);
            }

            // The open is posted to the main thread, and the method returns without waiting for
            // it, so true means the link was accepted and handed off.
            Device.BeginInvokeOnMainThread(() => Device.OpenUri(uriPath));

            return Task.FromResult(true);
        }

        /// <summary>
        /// Only back presses whose page name contains "MainPage" are forwarded, and each one emits
        /// a fresh placeholder object, since the receiver only needs to know that a press happened.
        /// </summary>
        [WebEvent]
        public Task<IObservable<object>> OnBackButtonPressed() =>
            Task.FromResult(
                navigation.OnBackButtonPressed
                    .Where(pageName => pageName.Contains("MainPage"))
                    .Do(_ => Console.WriteLine("Sending Back Button Event to Ember"))
                    .Select(_ => new object())
            );

        [WebCallback]
        public Task<bool> NetworkAvailable()
            => Task.FromResult(CrossConnectivity.Current.IsConnected);


        [WebCallback]
        public Task<string> BluetoothStatus()
            => Task.FromResult(CrossBluetoothLE.Current.State.ToString());

        [WebCallback]
        public Task<bool> GoToSettings()
        {
            settings.GoToSettings();
            return Task.FromResult(true);
        }

        /// <summary>
        /// FirstAsync takes the next value the observable yields and completes, turning the stream
        /// into a single answer.
        /// </summary>
        [WebCallback]
        public async Task<bool> BluetoothRecommendationAllowed()
            => await appStateHolder.AllowBluetoothRecommendation.FirstAsync();

        [WebCallback]
        public async Task<bool> ProhibitBluetoothRecommendation()
        {
            // UpdateState takes a function from the old state to the new one and returns a nested
            // task. Unwrap flattens it, so the await lasts until the update itself has finished.
            await appStateHolder.UpdateState(state => {
                state.AllowBluetoothRecommendation = false;
                return state;
            }).Unwrap();
            return true;
        }

        [WebCallback]
        public Task<bool> AppIsInTheForeground()
            => Task.FromResult(backgroundManager.AppIsInTheForeground);

        /// <summary>
        /// Each time the app enters the background, the event emits the string "True", which is
        /// what true.ToString() produces.
        /// </summary>
        [WebEvent]
        public Task<IObservable<string>> AppBackgrounded()
            => Task.FromResult(backgroundManager.AppDidEnterBackground.Select(_ 
                => true.ToString()));

        [WebCallback]
        public async Task<bool> SetUserInfo(ApplicationState.UserSession newUserInfo) {
            // True is returned only after the session is stored and rehydration has completed,
            // because an exception would surface before it.
            await appStateUtils.SetUserSessionAndRehydrate(newUserInfo);

            return true;
        }

        [WebCallback]
        public async Task<bool> SetCurrentOrganizationId(string newOrgId) {
            await appStateUtils.SetCurrentOrgAndRehydrate(newOrgId);

            return true;
        }

        [WebEvent]
        public Task<IObservable<OutOfDateResponse>> OutOfDate()
        {
            return Task.FromResult(
                appStateHolder.OutOfDate
                              .Select(ood => new OutOfDateResponse() { OutOfDate = ood }));
        }

        [WebCallback]
        public async Task<bool> InvalidateSession()
        {
            // Clears the held state. The result is always true once the reset completes.
            await appStateHolder.Reset();
            return true;
        }

        [WebCallback]
        public async Task<Dictionary<string, string>> GetFullAppVersion()
        {
            // Takes the current version value and repackages it under the fixed keys "version" and
            // "build".
            var av = await appStateHolder.AppVersion.FirstAsync();

            return new Dictionary<string, string>() {
                { "version", av.SemanticVersion },
                { "build", av.BuildNumber }
            };
        }

        [WebCallback]
        public Task<string> GetLastCloudSyncTime()
        {
            // Looks up the last update time recorded for the latest organization id. An
            // organization with no entry gives an empty string instead of a time.
            var orgId = appStateHolder.LatestOrganizationId;
            var dateTime = new DateTime();
            if (appStateHolder.LatestLastUpdatedTimes.TryGetValue(orgId, out dateTime)) {
                // The format has a four-digit year, a 24-hour clock and a literal T and Z. The
                // value is printed as stored and is not converted first.
                return Task.FromResult(dateTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
            }
            else {
                return Task.FromResult("");
            }

        }

        [WebCallback]
        public Task<bool> GetUpdateRecommendation()
        {
            // Both strings are parsed as semantic versions, and the result is true only when the
            // recommended version is strictly newer. For example, running 1.2.0 with 1.3.0
            // recommended gives true, while 1.3.0 against 1.3.0 gives false.
            var av = SemanticVersion.Parse(appVersion.SemanticVersion);
            var recommended = SemanticVersion.Parse(appStateHolder.LatestRecommendedAppVersion);
            return Task.FromResult(recommended > av);
        }
    }
}
