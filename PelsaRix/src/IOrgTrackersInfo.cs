/*
 * Tracker observable queries. Installed trackers and trackers needing config updates take no input
 * and emit lists. The RTC-update, sync and fully-synced queries each take the caller's
 * advertisement stream, emitting single trackers or lists of serials.
 */
using System;
using System.Collections.Generic;

namespace PelsaRix {
    public interface IOrgTrackersInfo {
        IObservable<IList<BatteryTracker>> InstalledTrackersStream();
        IObservable<BatteryTracker> TrackersNeedingRTCUpdate(IObservable<BatteryTrackerAdvertisement> advertisementStream);
        IObservable<IList<BatteryTracker>> TrackersNeedingConfigUpdates();
        IObservable<BatteryTracker> TrackersNeedingSync(IObservable<BatteryTrackerAdvertisement> advertisementStream);
        IObservable<IList<string>> FullySyncedTrackerSerials(IObservable<BatteryTrackerAdvertisement> advertisementStream);
    }
}
