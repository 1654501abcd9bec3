/*
 * Combines app and work streams into one flag that says whether Bluetooth scanning should run now.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Plugin.BLE.Abstractions.Contracts;

namespace PelsaRix
{
	public class ScanningConditions
	{
		readonly AppStateHolder appStateHolder;
		readonly IOrgTrackersInfo orgTrackersInfo;
		readonly IWorkManagerProcess workManager;

        public ScanningConditions(AppStateHolder appStateHolder, IOrgTrackersInfo orgTrackersInfo, IWorkManagerProcess workManager)
		{
			this.workManager = workManager;
			this.orgTrackersInfo = orgTrackersInfo;
			this.appStateHolder = appStateHolder;
		}

        /// <summary>
        /// CombineLatest emits nothing until every source has emitted once, then recomputes on any
        /// change.
        /// </summary>
        public virtual IObservable<bool> ShouldBeScanning()
		{
			return Observable.CombineLatest(
				appStateHolder.AppIsInBackground,
				appStateHolder.BluetoothPaused,
				appStateHolder.BluetoothState,
				orgTrackersInfo.InstalledTrackersStream(),
				workManager.PendingWorkChanged,
				(inBackground, isPaused, bluetoothState, installedTrackers, pendingWork) => {

					// True only when Bluetooth is on, the app is in the foreground and not paused,
					// and there is an installed tracker or pending work.
					var anyPendingWork = installedTrackers.Any() || pendingWork.Any();
					return (bluetoothState == BluetoothState.On && !inBackground && !isPaused) && anyPendingWork;
					}
			);
		}
	}
}
