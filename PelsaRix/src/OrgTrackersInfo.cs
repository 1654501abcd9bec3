using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Xamarin.Forms;

namespace PelsaRix
{
    public class OrgTrackersInfo : IOrgTrackersInfo
    {
        readonly BatteryTrackerRepository batteryTrackerRepo;
        IObservable<IList<BatteryTracker>> installedTrackersStream;

        readonly AppStateHolder appStateHolder;
        readonly BatteryTrackerConfigurationRepository batteryTrackerConfigRepo;

        public OrgTrackersInfo(AppStateHolder appStateHolder, BatteryTrackerRepository batteryTrackerRepo, BatteryTrackerConfigurationRepository batteryTrackerConfigRepo)
        {
            this.batteryTrackerConfigRepo = batteryTrackerConfigRepo;
            this.appStateHolder = appStateHolder;
            this.batteryTrackerRepo = batteryTrackerRepo;

            // StartWith makes CombineLatest emit as soon as an organisation id arrives, without
            // waiting for the first repository change.
            var modelChangesSignal = batteryTrackerRepo.ModelChangesSignal.ToUnit().StartWith(Unit.Default);

            installedTrackersStream =
                 appStateHolder.CurrentOrganizationId
                    .CombineLatest(modelChangesSignal, (orgId, _) =>
                    {
                        // With no current organisation an empty list is emitted, so downstream
                        // streams see no installed trackers.
                        if (orgId == null)
                            return Observable.Return(new List<BatteryTracker>());
                        return Observable.FromAsync<List<BatteryTracker>>(async cancellationToken => (await batteryTrackerRepo.FindInstalledTrackers()).ToList());
                    })
                    // A query still running when the organisation or the trackers change again is
                    // dropped, so an earlier organisation's list never follows a newer one.
                    .Switch();
        }

        public IObservable<IList<BatteryTracker>> InstalledTrackersStream()
        {
            return installedTrackersStream;
        }

        public IObservable<BatteryTracker> TrackersNeedingRTCUpdate(IObservable<BatteryTrackerAdvertisement> advertisementStream)
        {
            // CombineLatest also re-runs this check for the last advertisement whenever the
            // installed list changes, so the same tracker can be emitted again without a new
            // advertisement.
            return installedTrackersStream.CombineLatest(advertisementStream, (installedTrackers, advertisement) =>
                {
                    var tracker = installedTrackers.FirstOrDefault(m => m.Serial == advertisement.SerialNumber);
                    if (tracker != null)
                    {
                        var timeSlippage = (advertisement.CurrentTime.Subtract(advertisement.ReceivedAt))
                                            .Duration();
                        Console.WriteLine($"Tracker {tracker.Serial} has time slippage of: {timeSlippage.TotalMinutes} minutes.");
                        if (timeSlippage > BuildTimeConstants.RTCUpdateThreshold)
                        {
                            Console.WriteLine($"Tracker {tracker.Serial} needs RTC Update. Time slippage is: {timeSlippage.TotalMinutes} minutes.");
                            return tracker;
                        }
                    }
                    return null;
                })
                .WhereNotNull();
        }

        public IObservable<IList<BatteryTracker>> TrackersNeedingConfigUpdates()
        {
            var configRepoChangesSignal = batteryTrackerConfigRepo.ModelChangesSignal.ToUnit().StartWith(Unit.Default);

            return installedTrackersStream.CombineLatest(configRepoChangesSignal, (installedTrackers, _) =>
            {
                // With no installed trackers the configuration repository is not queried and an
                // empty list is emitted.
                return installedTrackers.Any() ? Observable.FromAsync<List<BatteryTracker>>(async cancellationToken => {

                    // With no stored configuration the trackers keep the defaults they were
                    // installed with: the default built on each call has a new id every time.
                    var latestConfig = await batteryTrackerConfigRepo.FindLatest();
                    if (latestConfig == null)
                    {
                        return new List<BatteryTracker>();
                    }

                    return (await batteryTrackerRepo.FindTrackersWithOldConfigurations(latestConfig.Id)).ToList();
                })
                : Observable.Return(new List<BatteryTracker>());
            }).Switch();
        }

        /// <summary>
        /// This stream will emit when a tracker of the org is in such a state that its contents should be synced.
        /// Users should be careful how often they use it, as it will emit many many times in rapid succession (each time we see
        /// an advertisement from the tracker)
        /// </summary>
        public IObservable<BatteryTracker> TrackersNeedingSync(IObservable<BatteryTrackerAdvertisement> advertisementStream)
        {
            return installedTrackersStream.CombineLatest(advertisementStream, (installedTrackers, advertisement) =>
            {
                var tracker = installedTrackers.FirstOrDefault(m => m.Serial == advertisement.SerialNumber);
                if(tracker != null)
                {
                    // Major, minor and sub-minor are compared as a semantic version, e.g. 1.9.0 is
                    // below 1.10.0, unlike a string comparison.
                    var firmware = new Dalrador.SemVer.SemanticVersion((int)advertisement.FirmwareVersionMajor,
                                                                        (int)advertisement.FirmwareVersionMinor,
                                                                        (int)advertisement.FirmwareVersionSubMinor);
                    // A tracker is only synced when it has events the app has not seen, already
                    // has a configuration assigned, and runs firmware at or above the V19 minimum.
                    if(tracker.LastSeenExceptionIndex != advertisement.CurrentEventIndex &&
                        tracker.BatteryTrackerConfigurationId != null &&
                        firmware >= BuildTimeConstants.FirmwareV19MinVersion)
                    {
                        return tracker;
                    }
                }

                return null;
            }).WhereNotNull();
        }

        /// <summary>
        /// Returns a filtered list of tracker serials. Only those serials are present in the list for 
        /// which a BatteryTrackerAdvertisement event has been received where the current exception index in the advertisement
        /// equals the last seen exception index.
        /// 
        /// The idea is that this value will emit tracker serials whenever that tracker is perceived to be completely upload to the cloud with
        /// the current state of the events on the tracker.
        /// </summary>
        public IObservable<IList<string>> FullySyncedTrackerSerials(IObservable<BatteryTrackerAdvertisement> advertisementStream)
        {
            // Actually does the work of determining which trackers are unsynced and which are synced.
            // Also keeps track of the latest state of all trackers. Uses a ConcurrentDictionary so that TryUpdate can be called safely
            // on the list of synced trackers - ultimately, we want a threadsafe list of all trackers, where each element is a value
            // indicating whether each tracker in the list is synced.
            var syncedTrackers = new ConcurrentDictionary<string, bool>();

            // For each advertisement received, we update the map of synced trackers.
            return advertisementStream
                .GroupBy(adv => adv.SerialNumber)
                .Select(advertisementsForSerialNumber =>
                {
                    return installedTrackersStream.CombineLatest(advertisementsForSerialNumber, (installedTrackers, advertisement) =>
                    {
                        var tracker = installedTrackers.FirstOrDefault(m => m.Serial == advertisement.SerialNumber);
                        if (tracker != null)
                        {
                            if (tracker.LastSeenExceptionIndex == advertisement.CurrentEventIndex)
                            {
                                syncedTrackers.AddOrUpdate(tracker.Serial, true, (_1, _2) => true);
                            }
                            else
                            {
                                syncedTrackers.AddOrUpdate(tracker.Serial, false, (_1, _2) => false);
                            }
                        }
                        else
                        {
                            // if the advertisement is not associated with a tracker that is installed in our current org, then remove it from the list. There's no
                            // need to always emit it as false, since we only care about the serials here.
                            syncedTrackers.TryRemove(advertisement.SerialNumber, out _);
                        }
                        // The same mutable dictionary is returned every time, so the Select below
                        // reads its state at that moment, including updates made by other groups.
                        return syncedTrackers;
                    });
                })
                .Merge()
                .Select(dict => dict.Where(pair => pair.Value).Select(pair => pair.Key).ToList());
        }
    }
}
