using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Util;

namespace PelsaRix
{
    /// <summary>
    /// Classic Bluetooth serial port (SPP) link to one paired device at a time. Devices are named
    /// by their address; what the device sends arrives line by line on OnDeviceData.
    /// </summary>
    public class BluetoothSerial : IBluetoothSerial
    {
        static readonly UUID SerialPortProfile = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        readonly Subject<string> deviceData = new Subject<string>();
        BluetoothSocket socket;

        public Task Connect(string device)
        {
            return ConnectWith(device, d => d.CreateRfcommSocketToServiceRecord(SerialPortProfile));
        }

        public Task ConnectInsecure(string device)
        {
            return ConnectWith(device, d => d.CreateInsecureRfcommSocketToServiceRecord(SerialPortProfile));
        }

        /// <summary>
        /// Replaces the current connection. Throws if the address is not a paired device (the
        /// current connection then stays) or if connecting fails.
        /// </summary>
        async Task ConnectWith(string address, Func<BluetoothDevice, BluetoothSocket> createSocket)
        {
            var device = PairedDevices().FirstOrDefault(d => d.Address == address)
                ?? throw new ArgumentException($"No paired Bluetooth device has the address {address}.");

            await Disconnect();

            var newSocket = createSocket(device);
            await newSocket.ConnectAsync();

            socket = newSocket;
            new Thread(() => ReadLines(newSocket)) { Name = "BluetoothSerial " + address, IsBackground = true }.Start();
        }

        void ReadLines(BluetoothSocket from)
        {
            try
            {
                using (var reader = new StreamReader(from.InputStream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        deviceData.OnNext(line);
                    }
                }
            }
            catch (IOException)
            {
                // The socket was closed.
            }
        }

        public Task Disconnect()
        {
            Interlocked.Exchange(ref socket, null)?.Close();
            return Task.CompletedTask;
        }

        public Task<IEnumerable<BluetoothDeviceDesc>> ListDevices()
        {
            IEnumerable<BluetoothDeviceDesc> devices = PairedDevices()
                .Select(d => new BluetoothDeviceDesc
                {
                    Address = d.Address,
                    Id = d.Address,
                    Name = d.Name,
                    Class = d.BluetoothClass?.MajorDeviceClass.ToString(),
                })
                .ToList();
            return Task.FromResult(devices);
        }

        /// <summary>
        /// One stream for every connection made, so a subscriber keeps it across reconnects.
        /// </summary>
        public IObservable<string> OnDeviceData()
        {
            return deviceData.AsObservable();
        }

        /// <summary>
        /// None when the phone has no Bluetooth.
        /// </summary>
        static IEnumerable<BluetoothDevice> PairedDevices()
        {
            return BluetoothAdapter.DefaultAdapter?.BondedDevices ?? Enumerable.Empty<BluetoothDevice>();
        }
    }
}
