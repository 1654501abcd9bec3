/*
 * Wraps the BLE adapter. It turns adapter events into Rx streams, keeps a registry of discovered
 * trackers keyed by device id, mirrors tracker availability and Bluetooth state into
 * AppStateHolder, and connects to a tracker by serial. The advertisement pipeline fills the
 * registry when a device is first seen, and the connect, set-unavailable and disconnect mapping
 * all look trackers up there. A tracker must therefore have advertised before it can be connected.
 * ConnectToDoWork finds the entry, connects with a platform-dependent timeout, then discovers
 * services and prepares communication, retrying those last two steps.
 */
using System;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Contracts;
using System.Reactive.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Immutable;
using System.Diagnostics;

namespace PelsaRix
{
    public class DeviceManager : IDeviceManager
    {
        /// <summary>
        /// Scans are filtered to this service, so only devices that advertise it reach the
        /// advertisement streams.
        /// </summary>
        private const string RaptorDiscoveryServiceUuid = "A5700001-3CA6-4D92-A3ED-1BEFE9C8FB94";

        private IAdapter adapter;
        private IPlatform platform;
        private readonly AppStateHolder appStateHolder;
        /// <summary>
        /// Static, so the one-at-a-time rule for Android connects holds across every DeviceManager
        /// instance.
        /// </summary>
        private static SemaphoreSlim connectionLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Only the advertisement pipeline adds entries, and no method here removes them. Entries
        /// are keyed by device id but looked up by broadcast serial through a linear scan.
        /// </summary>
        private Dictionary<Guid, BatteryTrackerBLE> batteryTrackerRegistry = new Dictionary<Guid, BatteryTrackerBLE>();
        public IObservable<string> DeviceDisconnectedStream { get; private set; }
        public IObservable<AdvertisementWithStatus> AdvertisementsWithStatuses { get; }
        public IConnectableObservable<BatteryTrackerAdvertisement> Advertisements { get; }

        public int MaxConnections { get; }

        public DeviceManager(IAdapter adapter, IPlatform platform, AppStateHolder appStateHolder)
        {
            this.appStateHolder = appStateHolder;
            this.adapter = adapter;
            this.platform = platform;
            this.MaxConnections = platform.MaxBleConnections;

            // Cold stream: each subscriber attaches its own handlers to the three adapter events.
            // Each event is mapped to the tracker's broadcast serial through the registry, and
            // null serials are dropped.
            DeviceDisconnectedStream = Observable
                .Merge(Observable
                    .FromEventPattern(adapter, "DeviceDisconnected")
                    .Debug("Device Disconnected!"),
                    Observable
                    .FromEventPattern(adapter, "DeviceConnectionLost")
                    .Debug("Device Connection Lost!"),
                    Observable
                    .FromEventPattern(adapter, "DeviceConnectionError")
                    .Debug("Device Connection Error!")
                )
                .Select((EventPattern<object> args) =>
                 {
                     IDevice device = (args.EventArgs as DeviceEventArgs).Device;
                     // The indexer needs the device id to be in the registry already, which an
                     // earlier advertisement puts there.
                     return batteryTrackerRegistry[device.Id]?.BroadcastSerialNumber ;
                 })
                .WhereNotNull();

            // Each subscriber parses every advertisement on its own. The Do step registers a
            // BatteryTrackerBLE the first time a device id is seen, using that advertisement, and
            // later sightings leave the entry unchanged.
            AdvertisementsWithStatuses = Observable
                .FromEventPattern(adapter, "DeviceAdvertised")
                .Where((EventPattern<object> d) => d != null)
                .Select((EventPattern<object> args) => {
                    IDevice device = (args.EventArgs as DeviceEventArgs).Device;
                    
                    // Devices whose data yields status Invalid are filtered out below and never enter
                    // the registry.
                    AdvertisingDataStatus status = BatteryTrackerBLE.ExtractAdvertisingData(device, out BatteryTrackerAdvertisement advertisement);

                    return new AdvertisementWithStatus() { Advertisement = advertisement, Status = status, Device = device };
                })
                .Where((adWithStatus) => { return adWithStatus.Status != AdvertisingDataStatus.Invalid; })
                .Do((adWithStatus) => {
                    IDevice device = adWithStatus.Device;
                    if (!batteryTrackerRegistry.ContainsKey(device.Id))
                    {
                        BatteryTrackerBLE batteryTracker = new BatteryTrackerBLE(device, platform.Info.IsAndroid, adWithStatus.Advertisement);
                        batteryTrackerRegistry.Add(device.Id, batteryTracker);
                    }
                });

            // Only advertisements that arrived with their scan response update the registry entry
            // and the state. Publish together with the Connect below makes this stream hot from
            // construction, so these side effects run once per advertisement even when nothing
            // subscribes.
            Advertisements = AdvertisementsWithStatuses
                .Where((adWithStatus) => { return adWithStatus.Status == AdvertisingDataStatus.AdvertisementAndScanResponse; } )
                .Do((adWithStatus) => {
                    IDevice device = adWithStatus.Device;
                    BatteryTrackerAdvertisement ad = adWithStatus.Advertisement;

                    BatteryTrackerBLE registryEntry = batteryTrackerRegistry[device.Id];
                    registryEntry.UpdateAdvertisingData(ad);
                    
                    // Worked cases: if the busy flag is set, the serial moves from available to
                    // busy. If the flag is clear and the serial is not yet available, it moves
                    // from busy to available. If the flag is clear and the serial is already
                    // available, nothing changes.
                    bool isAvailable = !ad.TimestampReconstructionBusy;

                    // The task from UpdateState is not awaited, so the stream moves on without
                    // waiting for the state write to finish.
                    appStateHolder.UpdateState(state =>
                    {
                        if (isAvailable && !state.AvailableTrackersSerialNumbers.Contains(registryEntry.BroadcastSerialNumber))
                        {
                            state.AvailableTrackersSerialNumbers = state.AvailableTrackersSerialNumbers.Add(registryEntry.BroadcastSerialNumber);
                            state.BusyTrackersSerialNumbers = state.BusyTrackersSerialNumbers.Remove(registryEntry.BroadcastSerialNumber);
                        } else if (!isAvailable)
                        {
                            Console.WriteLine("Tracker " + registryEntry.BroadcastSerialNumber + " is busy reconstructing timestamp. Setting tracker unavailable.");
                            state.AvailableTrackersSerialNumbers = state.AvailableTrackersSerialNumbers.Remove(registryEntry.BroadcastSerialNumber);
                            state.BusyTrackersSerialNumbers = state.BusyTrackersSerialNumbers.Add(registryEntry.BroadcastSerialNumber);
                        }
                        return state;
                    });
                })
                .Select((adWithStatus) => adWithStatus.Advertisement)
                .Retry() // retry as necessary on database error
                .Publish();

            Advertisements.Connect();

            // Logs each set of available serials the holder publishes, joined with dashes.
            appStateHolder.AvailableTrackersSerialNumbers.Subscribe((serialNumbers) => {
                Console.WriteLine("Available Trackers: " + string.Join("-", serialNumbers));
            });

            // Feeds the adapter's Bluetooth state into AppState. StartWith pushes the current
            // state first, so the state is set at construction instead of waiting for the first
            // change. The subscriber is async, so Rx does not wait for one UpdateState to finish
            // before delivering the next state.
            Observable
            .FromEventPattern(CrossBluetoothLE.Current, "StateChanged")
            .Select(a => a.EventArgs as BluetoothStateChangedArgs)
            .Select(a => a.NewState)
            .StartWith(CrossBluetoothLE.Current.State) //returns initial state
            .Retry() // retry as necessary on database error
            .Subscribe(async (newBluetoothState) => {
                Console.WriteLine($"DeviceManager detected bluetooth state changed to {newBluetoothState}. Updating AppState...");
                await appStateHolder.UpdateState(state => {
                    state.BluetoothState = newBluetoothState;
                    return state;
                });
            });

            // Some garbage fix for some android system connected while scanning nonsense
            if (platform.Info.IsAndroid)
            {
                // On Android, any connection the adapter reports while a scan is running is
                // dropped at once, and the disconnect task is not awaited.
                Observable
                .FromEventPattern(adapter, "DeviceConnected")
                .Do((EventPattern<object> args) =>
                {
                    DeviceEventArgs eventArgs = args.EventArgs as DeviceEventArgs;
                    Console.WriteLine($"Adaptor scanning: {this.adapter.IsScanning}");
                    if (this.adapter.IsScanning)
                    {
                        Console.WriteLine("Device connected while scanning. Disconnecting now.................");
                        this.adapter.DisconnectDeviceAsync(eventArgs.Device);
                    }
                }).Retry()
                .Subscribe();
            }
        }

        /// <summary>
        /// Android connects pass through the static semaphore one at a time. Other platforms call
        /// the same routine directly, so their connects can overlap.
        /// </summary>
        public async Task<BatteryTrackerBLE> ConnectToDoWork(string serial, CancellationToken cancellationToken)
        {
            if (platform.Info.IsAndroid)
            {
                return await ConnectToDoWorkLocked(serial, cancellationToken);
            } else
            {
                return await ConnectToDoWorkUnlocked(serial, cancellationToken);
            }
        }

        private async Task<BatteryTrackerBLE> ConnectToDoWorkLocked(string serial, CancellationToken cancellationToken)
        {
            // The wait honours the caller's token. A cancelled wait throws before the try block,
            // so the finally never releases a lock that was not taken.
            await connectionLock.WaitAsync(cancellationToken);
            try
            {
                return await ConnectToDoWorkUnlocked(serial, cancellationToken);
            } finally
            {
                connectionLock.Release();
            }
        }

        private async Task<BatteryTrackerBLE> ConnectToDoWorkUnlocked(string serial, CancellationToken cancellationToken)
        {
            Console.WriteLine("Starting to connect to " + serial);
            // Takes the first registry entry whose broadcast serial matches. If several entries
            // share a serial, dictionary enumeration order decides which one is used.
            BatteryTrackerBLE trackerEntry = batteryTrackerRegistry.
                        Select((pair) =>
                        {
                            return new { Key = pair.Key, Value = pair.Value };
                        })
                        .Where(pair => pair.Value.BroadcastSerialNumber == serial)
                        ?.FirstOrDefault()?
                        .Value;
            // An unknown serial means no advertisement from that tracker has reached this manager,
            // and this is reported as DEVICE_NOT_DISCOVERED.
            if (trackerEntry == null)
            {
                throw new ConnectionAttemptException { Cause = ConnectionFailureCause.DEVICE_NOT_DISCOVERED };
            }
            try
            {
                // Android is shit with BLE, so give it a hella long timeout
                int maxConnectTime = platform.Info.IsAndroid ? 20 : 5;
                using CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                ConnectParameters connectParams = new ConnectParameters();
                // The connect is issued from the main thread and bounded by TimeoutAfter: 5
                // seconds normally, 20 on Android.
                await TaskExtensions.OnMainThreadAsync(() =>
                {
                    Console.WriteLine("We're on the main thread to connect!");
                    return this.adapter
                        .ConnectToDeviceAsync(
                        trackerEntry.Device,
                        connectParams,
                        linkedTokenSource.Token)
                        .TimeoutAfter(TimeSpan.FromSeconds(maxConnectTime), linkedTokenSource);
               });

            } catch (TimeoutException e)
            {
                // Timeouts and every other connect error map to the same cause, and only this log
                // line tells them apart.
                Console.WriteLine("Connection Attempt Timed Out for " + trackerEntry.BroadcastSerialNumber);
                throw new ConnectionAttemptException(e) { Cause = ConnectionFailureCause.CONNECTION_TIMED_OUT_OR_BLE_ERROR };
            } catch(Exception e)
            {
                throw new ConnectionAttemptException(e) { Cause = ConnectionFailureCause.CONNECTION_TIMED_OUT_OR_BLE_ERROR };
            }

            Console.WriteLine("Finished connection attempt for " + serial);
            // Worked count: attempts is checked before it is incremented. After failures one to
            // three it reaches 3, and the fourth failure then breaks the loop, so DiscoverService
            // runs at most four times.
            int attempts = 0;
            bool success = false;
            while (true)
            {
                success = await trackerEntry.DiscoverService();

                // Break if had issues
                if (success || attempts == 3)
                {
                    break;
                }
                attempts++;
            }

            if (!success)
            {
                Console.WriteLine("Service/Characteristic discovery failed. Device Connect cannot continue. " + trackerEntry.BroadcastSerialNumber);
                throw new ConnectionAttemptException { Cause = ConnectionFailureCause.CONNECTION_TIMED_OUT_OR_BLE_ERROR };
            }

            // Retry failing to subscribe to the TX characteristnic because evidently that sometimes fails for
            // some unknown reason, even though you can supposedly connect.
            attempts = 0;
            Exception lastError = null;
            // Up to three PrepareForCommunication tries; the exception from the last one becomes
            // the inner exception of a ConnectionAttemptException.
            while (true)
            {
                try
                {
                    await trackerEntry.PrepareForCommunication();
                    Console.WriteLine("Successful StartCharacteristicUpdates for " + trackerEntry.BroadcastSerialNumber);
                    break;
                }
                catch (Exception e)
                {
                    attempts++;
                    lastError = e;
                }

                if (attempts == 3)
                {
                    throw new ConnectionAttemptException("Failed to start characteristic updates after multiple attempts", lastError) {Cause = ConnectionFailureCause.CONNECTION_TIMED_OUT_OR_BLE_ERROR};
                }

                Console.WriteLine("Retrying StartCharacteristicUpdates for " + trackerEntry.BroadcastSerialNumber);

            }
            // At this point the device is connected, its services are discovered and communication
            // is prepared.
            return trackerEntry;
        }
        
        /// <summary>
        /// Only removes the serial from the available set and does not add it to the busy set. A
        /// later advertisement without the busy flag adds it back.
        /// </summary>
        public async Task SetTrackerUnavailable(string serial)
        {
            Console.WriteLine("DeviceManager Setting tracker " + serial + " unavailable...");

            // Uses the same linear serial lookup as the connect path, and an unregistered serial
            // is only logged.
            BatteryTrackerBLE trackerEntry = batteryTrackerRegistry.
                        Select((pair) =>
                        {
                            return pair.Value;
                        })
                        .Where(tracker => tracker.BroadcastSerialNumber == serial)
                        ?.FirstOrDefault();

            if (trackerEntry != null)
            {
                await appStateHolder.UpdateState(state =>
                {
                    state.AvailableTrackersSerialNumbers = state.AvailableTrackersSerialNumbers.Remove(serial);
                    return state;
                }).Unwrap();
                Console.WriteLine("Finished setting tracker " + serial + " unavailable");

            }
            else
            {
                Console.WriteLine("Device Manager could not find registered device " + serial);
            }
        }

        public async virtual Task StartScanning()
        {
            // Each device the adapter still lists in any state other than Disconnected is
            // disconnected, one await at a time, before the scan starts.
            foreach (IDevice device in adapter.ConnectedDevices.Where(d => d.State != DeviceState.Disconnected))
            {
                Console.WriteLine($"Somehow we attempted to start scanning while {device.Id} was in state {device.State}. Trying to disconnect again now...");
                await adapter.DisconnectDeviceAsync(device);
            }

            Console.WriteLine("Starting scanning...");
            // ScanTimeout is in milliseconds, so int.MaxValue is about 24.8 days, and in practice
            // the scan runs until StopScanning.
            adapter.ScanTimeout = int.MaxValue;

            Guid[] serviceUuids = new Guid[] { Guid.Parse(RaptorDiscoveryServiceUuid) };

            // The scan task is not awaited, so StartScanning returns once the scan is requested
            // while scanning goes on in the background.
            adapter.StartScanningForDevicesAsync(serviceUuids: serviceUuids);
            Console.WriteLine("Should be scanning.");

        }

        public async Task StopScanning()
        {
            Console.WriteLine("Going to stop scanning...");

            // Stopping runs on the main thread, as connecting and disconnecting do.
            await TaskExtensions.OnMainThreadAsync(() => {
                return adapter.StopScanningForDevicesAsync();
           });
            Console.WriteLine("Should be stopped scanning.");
        }

        public async Task Disconnect(BatteryTrackerBLE tracker)
        {
            // Skips the adapter call for a device that is already Disconnected; the finish line is
            // logged either way.
            if (tracker.Device.State != DeviceState.Disconnected)
            {
                Console.WriteLine($"Disconnecting from {tracker.BroadcastSerialNumber} in state {tracker.Device.State}");
                await TaskExtensions.OnMainThreadAsync(() => {
                    return adapter
                        .DisconnectDeviceAsync(tracker.Device);
               });
            }
            Console.WriteLine("Disconnect Finished!");
        }

        public bool IsTrackerConnected(BatteryTrackerBLE tracker)
        {
            // Checks membership in the adapter's current ConnectedDevices list rather than reading
            // the device's State.
            return adapter.ConnectedDevices.Contains(tracker.Device);
        }
    }
}
