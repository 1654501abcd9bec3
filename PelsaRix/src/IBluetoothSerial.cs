/*
 * Async serial Bluetooth contract that connects securely or insecurely to a device string,
 * disconnects, lists devices and streams incoming data as strings.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace PelsaRix {
    public interface IBluetoothSerial {
        Task Connect(string device);
        Task ConnectInsecure(string device);
        Task Disconnect();
        Task<IEnumerable<BluetoothDeviceDesc>> ListDevices();
        IObservable<string> OnDeviceData();
    }
}
