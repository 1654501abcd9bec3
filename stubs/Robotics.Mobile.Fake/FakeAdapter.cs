// Stand-in for the Bluetooth LE radio: Robotics.Mobile.Fake.Bluetooth.LE.FakeAdapter is a Plugin.BLE
// IAdapter that carries the bytes between the app's characteristics and the simulated tracker
// FakeRaptor. It takes the app's own BatteryTrackerAdvertisement, so it is compiled into the app.
// A tracker made by CreateDevice keeps advertising: each scan hears it at once and then every second,
// its clock running on from the time it advertised.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using PelsaRix;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Robotics.Mobile.Fake.Bluetooth.LE
{
    public class FakeAdapter : IAdapter
    {
        public event EventHandler<DeviceEventArgs> DeviceAdvertised;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionError;

        private readonly ConcurrentDictionary<string, FakeDevice> devices = new ConcurrentDictionary<string, FakeDevice>();
        private readonly Subject<ReceivedPacket> receivedPackets = new Subject<ReceivedPacket>();
        private Timer advertisingTimer;

        public bool IsScanning { get; private set; }
        public int ScanTimeout { get; set; }
        public IList<IDevice> ConnectedDevices => devices.Values.Where(d => d.State == DeviceState.Connected).Cast<IDevice>().ToList();

        /// <summary>
        /// Every packet the app writes to a tracker, with the tracker it was written to.
        /// </summary>
        public IObservable<ReceivedPacket> ReceivedPackets => receivedPackets;

        public IDevice CreateDevice(int rssi, BatteryTrackerAdvertisement advertisement)
        {
            var device = devices.GetOrAdd(advertisement.SerialNumber, _ => new FakeDevice(this));
            TriggerDeviceAdvertisement(device, advertisement, rssi);
            return device;
        }

        public void TriggerDeviceAdvertisement(IDevice device, BatteryTrackerAdvertisement advertisement, int rssi)
        {
            var fake = (FakeDevice)device;
            fake.Advertise(advertisement, rssi);
            if (IsScanning)
            {
                DeviceAdvertised?.Invoke(this, new DeviceEventArgs { Device = fake });
            }
        }

        public FakeDevice FindDevice(string serial)
        {
            devices.TryGetValue(serial, out var device);
            return device;
        }

        /// <summary>
        /// Returns at once and leaves scanning on until StopScanningForDevicesAsync; ScanTimeout,
        /// serviceUuids and cancellationToken are not used here, whereas Plugin.BLE's task
        /// completes only when ScanTimeout elapses or the token is cancelled, ending the scan.
        /// </summary>
        public Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default(CancellationToken))
        {
            IsScanning = true;
            advertisingTimer?.Dispose();
            advertisingTimer = new Timer(_ => AdvertiseAll(deviceFilter), null, 0, 1000);
            return Task.CompletedTask;
        }

        public Task StopScanningForDevicesAsync()
        {
            IsScanning = false;
            advertisingTimer?.Dispose();
            return Task.CompletedTask;
        }

        private void AdvertiseAll(Func<IDevice, bool> deviceFilter)
        {
            foreach (var device in devices.Values.Where(d => d.State == DeviceState.Disconnected && d.AdvertisementRecords.Any()))
            {
                device.Tick();
                if (IsScanning && (deviceFilter == null || deviceFilter(device)))
                {
                    DeviceAdvertised?.Invoke(this, new DeviceEventArgs { Device = device });
                }
            }
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ((FakeDevice)device).State = DeviceState.Connected;
            DeviceConnected?.Invoke(this, new DeviceEventArgs { Device = device });
            return Task.CompletedTask;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            var fake = (FakeDevice)device;
            if (fake.State != DeviceState.Disconnected)
            {
                fake.State = DeviceState.Disconnected;
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device });
            }
            return Task.CompletedTask;
        }

        internal void Written(FakeDevice device, byte[] bytes)
        {
            receivedPackets.OnNext(new ReceivedPacket { Raptor = device.Raptor, Bytes = bytes });
        }
    }

    /// <summary>
    /// A tracker as the radio sees it: its advertisement and the Raptor service with the write
    /// characteristic (app to tracker) and the notify characteristic (tracker to app).
    /// </summary>
    public class FakeDevice : IDevice, IService
    {
        private readonly FakeAdapter adapter;
        private readonly FakeCharacteristic write;
        private readonly FakeCharacteristic notify;
        private BatteryTrackerAdvertisement advertisement;
        private DateTime advertisedAt;

        public FakeDevice(FakeAdapter adapter)
        {
            this.adapter = adapter;
            Id = Guid.NewGuid();
            write = new FakeCharacteristic(BatteryTrackerBLE.RaptorWriteCharacteristicUuid, bytes => adapter.Written(this, bytes));
            notify = new FakeCharacteristic(BatteryTrackerBLE.RaptorReadCharacteristicUuid, null);
        }

        public Guid Id { get; }
        public int Rssi { get; private set; }
        public DeviceState State { get; set; }
        public IList<AdvertisementRecord> AdvertisementRecords { get; private set; } = new List<AdvertisementRecord>();

        /// <summary>
        /// The tracker's side of the link, as FakeRaptor addresses it.
        /// </summary>
        public BatteryTrackerBLE Raptor { get; private set; }

        internal void Advertise(BatteryTrackerAdvertisement advertisement, int rssi)
        {
            this.advertisement = advertisement;
            advertisedAt = DateTime.UtcNow;
            Rssi = rssi;
            AdvertisementRecords = new List<AdvertisementRecord>
            {
                new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, RaptorProtocolHandler.AdvertisementToBytes(advertisement))
            };
            if (Raptor == null)
            {
                Raptor = new BatteryTrackerBLE(this, false, advertisement);
            }
            Raptor.UpdateAdvertisingData(advertisement);
        }

        /// <summary>
        /// Advertises the same data again, with the tracker's clock moved on by the time since.
        /// </summary>
        internal void Tick()
        {
            var now = DateTime.UtcNow;
            advertisement.CurrentTime += now - advertisedAt;
            advertisedAt = now;
            AdvertisementRecords = new List<AdvertisementRecord>
            {
                new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, RaptorProtocolHandler.AdvertisementToBytes(advertisement))
            };
        }

        /// <summary>
        /// The device itself stands as its one service in this stub; Plugin.BLE hands out separate
        /// IService objects read from the device.
        /// </summary>
        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<IService>(id == BatteryTrackerBLE.RaptorCommServiceUuid ? this : null);
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(id == write.Id ? write : id == notify.Id ? notify : null);
        }

        /// <summary>
        /// A packet from the tracker to the app, while the app listens and the link is up.
        /// </summary>
        public void Notify(byte[] packet)
        {
            if (State == DeviceState.Connected)
            {
                notify.Update(packet);
            }
        }
    }

    public class FakeCharacteristic : ICharacteristic
    {
        private readonly Action<byte[]> onWrite;
        private bool updating;

        public FakeCharacteristic(Guid id, Action<byte[]> onWrite)
        {
            Id = id;
            this.onWrite = onWrite;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }
        public byte[] Value { get; private set; }

        /// <summary>
        /// A characteristic without onWrite, such as the notify one, returns false here; Plugin.BLE
        /// throws InvalidOperationException for a write to a characteristic that cannot be written.
        /// </summary>
        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            onWrite?.Invoke(data);
            return Task.FromResult(onWrite != null);
        }

        public Task StartUpdatesAsync()
        {
            updating = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            updating = false;
            return Task.CompletedTask;
        }

        internal void Update(byte[] packet)
        {
            lock (this)
            {
                if (!updating)
                {
                    return;
                }
                Value = packet;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
