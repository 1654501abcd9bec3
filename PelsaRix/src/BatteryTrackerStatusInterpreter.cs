using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Linq;
using Plugin.BLE.Abstractions.Contracts;

namespace PelsaRix
{
    /// <summary>
    /// Turns the app state (trackers in range, trackers rebuilding their timestamp, work in
    /// progress, Bluetooth state) into the statuses the web page shows for trackers.
    /// </summary>
    public class BatteryTrackerStatusInterpreter
    {
        readonly AppStateHolder appStateHolder;
        readonly IOrgTrackersInfo orgTrackersInfo;
        readonly IDeviceManager deviceManager;

        public BatteryTrackerStatusInterpreter(AppStateHolder appStateHolder, IOrgTrackersInfo orgTrackersInfo, IDeviceManager deviceManager)
        {
            this.appStateHolder = appStateHolder;
            this.orgTrackersInfo = orgTrackersInfo;
            this.deviceManager = deviceManager;
        }

        /// <summary>
        /// Connected means the tracker is in range (advertising and not busy) or being worked on;
        /// WorkStatus is its current work progress, or null. A new value is sent only when one of
        /// the fields changes.
        /// </summary>
        public IObservable<BatteryTrackerStatus> StatusForTracker(string serial)
        {
            return Observable.CombineLatest(
                    appStateHolder.AvailableTrackersSerialNumbers,
                    appStateHolder.BusyTrackersSerialNumbers,
                    appStateHolder.TrackerWorkStatus,
                    appStateHolder.BluetoothState,
                    (available, busy, workStatuses, bluetoothState) =>
                    {
                        WorkStatus workStatus = null;
                        workStatuses?.TryGetValue(serial, out workStatus);
                        return new BatteryTrackerStatus
                        {
                            Connected = (available?.Contains(serial) ?? false) || workStatus != null,
                            WorkStatus = workStatus,
                            BluetoothOff = bluetoothState != BluetoothState.On,
                            IsReconstructingTimestamp = busy?.Contains(serial) ?? false
                        };
                    })
                .DistinctUntilChanged();
        }

        /// <summary>
        /// One entry per tracker seen nearby, keyed by serial: SYNCING with its percentage while
        /// its event log is being read, SYNCED when its last advertisement shows no events the app
        /// has not read yet (installed trackers only), otherwise FOUND. Trackers rebuilding their
        /// timestamp count as FOUND. The dictionary is empty while Bluetooth is not on.
        /// </summary>
        public IObservable<Dictionary<string, EquipmentListStatus>> StatusForTrackers()
        {
            var fullySynced = orgTrackersInfo.FullySyncedTrackerSerials(deviceManager.Advertisements)
                .StartWith(new List<string>());

            return Observable.CombineLatest(
                    appStateHolder.AvailableTrackersSerialNumbers,
                    appStateHolder.BusyTrackersSerialNumbers,
                    appStateHolder.TrackerWorkStatus,
                    appStateHolder.BluetoothState,
                    fullySynced,
                    (available, busy, workStatuses, bluetoothState, synced) =>
                        BuildStatuses(available, busy, workStatuses, bluetoothState, synced))
                .DistinctUntilChanged(new StatusesComparer());
        }

        static Dictionary<string, EquipmentListStatus> BuildStatuses(
            ImmutableList<string> available,
            ImmutableList<string> busy,
            ImmutableDictionary<string, WorkStatus> workStatuses,
            BluetoothState bluetoothState,
            IList<string> synced)
        {
            var statuses = new Dictionary<string, EquipmentListStatus>();
            if (bluetoothState != BluetoothState.On)
            {
                return statuses;
            }

            var seen = (available ?? ImmutableList<string>.Empty).Concat(busy ?? ImmutableList<string>.Empty);
            if (workStatuses != null)
            {
                seen = seen.Concat(workStatuses.Keys);
            }

            foreach (var serial in seen.Distinct())
            {
                WorkStatus workStatus = null;
                workStatuses?.TryGetValue(serial, out workStatus);

                if (workStatus != null && workStatus.WorkType == WorkType.READ_EVENT_LOG)
                {
                    var percentage = workStatus.TotalUnits > 0
                        ? workStatus.CompletedUnits * 100 / workStatus.TotalUnits
                        : 0;
                    statuses[serial] = EquipmentListStatus.Syncing(percentage);
                }
                else if (synced.Contains(serial))
                {
                    statuses[serial] = new EquipmentListStatus(EquipmentListState.SYNCED);
                }
                else
                {
                    statuses[serial] = new EquipmentListStatus(EquipmentListState.FOUND);
                }
            }

            return statuses;
        }

        class StatusesComparer : IEqualityComparer<Dictionary<string, EquipmentListStatus>>
        {
            public bool Equals(Dictionary<string, EquipmentListStatus> x, Dictionary<string, EquipmentListStatus> y)
            {
                return x.Count == y.Count && x.All(pair =>
                    y.TryGetValue(pair.Key, out var other) &&
                    other.State == pair.Value.State &&
                    other.SyncPercentage == pair.Value.SyncPercentage);
            }

            public int GetHashCode(Dictionary<string, EquipmentListStatus> statuses)
            {
                return statuses.Count;
            }
        }
    }
}
