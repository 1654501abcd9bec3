// Stand-in for the Plugin.BLE library (namespace Plugin.BLE.Abstractions.Contracts): the radio,
// adapter, device, service and characteristic contracts. The adapter that implements them is
// Robotics.Mobile.Fake.Bluetooth.LE.FakeAdapter (stubs/Robotics.Mobile.Fake).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public enum BluetoothState
    {
        Unknown,
        Unavailable,
        Unauthorized,
        TurningOn,
        On,
        TurningOff,
        Off
    }

    public interface IBluetoothLE
    {
        BluetoothState State { get; }

        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceAdvertised;

        event EventHandler<DeviceEventArgs> DeviceConnected;

        event EventHandler<DeviceEventArgs> DeviceDisconnected;

        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        event EventHandler<DeviceErrorEventArgs> DeviceConnectionError;

        bool IsScanning { get; }

        /// <summary>
        /// Scan length in milliseconds.
        /// </summary>
        int ScanTimeout { get; set; }

        IList<IDevice> ConnectedDevices { get; }

        Task StartScanningForDevicesAsync(Guid[] serviceUuids = null, Func<IDevice, bool> deviceFilter = null, bool allowDuplicatesKey = false, CancellationToken cancellationToken = default(CancellationToken));

        Task StopScanningForDevicesAsync();

        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken));

        Task DisconnectDeviceAsync(IDevice device);
    }

    /// <summary>
    /// Plugin.BLE's IDevice also has Name, NativeDevice and GetServicesAsync, which this stub
    /// leaves out.
    /// </summary>
    public interface IDevice
    {
        Guid Id { get; }

        int Rssi { get; }

        DeviceState State { get; }

        IList<AdvertisementRecord> AdvertisementRecords { get; }

        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    /// <summary>
    /// Unlike Plugin.BLE's ICharacteristic, this stub has no ReadAsync and no flags such as CanRead
    /// and CanWrite.
    /// </summary>
    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Guid Id { get; }

        byte[] Value { get; }

        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));

        Task StartUpdatesAsync();

        Task StopUpdatesAsync();
    }
}
