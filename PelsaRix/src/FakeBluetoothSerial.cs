/*
 * Implements IBluetoothSerial without any device I/O: the connect and disconnect calls complete at
 * once, ListDevices yields an empty list, and OnDeviceData returns null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class FakeBluetoothSerial : IBluetoothSerial
    {
        Task IBluetoothSerial.Connect(string device)
        {
            return Task.CompletedTask;
        }

        Task IBluetoothSerial.ConnectInsecure(string device)
        {
            return Task.CompletedTask;
        }

        Task IBluetoothSerial.Disconnect()
        {
            return Task.CompletedTask;
        }

        Task<IEnumerable<BluetoothDeviceDesc>> IBluetoothSerial.ListDevices()
        {
            // The empty array is cast to the interface type so that Task.FromResult infers
            // Task<IEnumerable<BluetoothDeviceDesc>>, because Task<T> is not covariant and a
            // Task<BluetoothDeviceDesc[]> would not match the return type.
            return Task.FromResult(new BluetoothDeviceDesc[0] as IEnumerable<BluetoothDeviceDesc>);
        }

        IObservable<string> IBluetoothSerial.OnDeviceData()
        {
            return null;
        }
    }
}
