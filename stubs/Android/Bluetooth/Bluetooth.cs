// Stands in for Android.Bluetooth (BluetoothAdapter, BluetoothDevice, BluetoothClass,
// MajorDeviceClass, BluetoothSocket) of the Xamarin.Android bindings: classic Bluetooth with
// paired serial-port devices. The launcher pairs a simulated device (AddBondedDevice) and sends
// text from it to the sockets connected to it (SendFromBondedDevices).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Java.Util;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        readonly List<BluetoothDevice> bondedDevices = new List<BluetoothDevice>();

        BluetoothAdapter()
        {
        }

        /// <summary>
        /// Always an adapter here; Android's DefaultAdapter is null on a device without Bluetooth.
        /// </summary>
        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                lock (bondedDevices)
                {
                    // A copy is taken under the lock. There is no on/off state, so the paired
                    // devices come back even where Android, with Bluetooth off, gives an empty
                    // set.
                    return bondedDevices.ToList();
                }
            }
        }

        /// <summary>
        /// Host side (no Android counterpart): pairs a simulated device that offers the serial port
        /// profile.
        /// </summary>
        public BluetoothDevice AddBondedDevice(string name, string address)
        {
            var device = new BluetoothDevice(name, address);
            lock (bondedDevices)
            {
                bondedDevices.Add(device);
            }
            return device;
        }

        /// <summary>
        /// Host side (no Android counterpart): the paired devices send these bytes; returns how many
        /// connected sockets received them.
        /// </summary>
        public int SendFromBondedDevices(byte[] data)
        {
            return BondedDevices.Sum(device => device.Send(data));
        }
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        static readonly UUID SerialPortService = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

        readonly List<BluetoothSocket> connectedSockets = new List<BluetoothSocket>();

        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public string Address { get; }

        /// <summary>
        /// Every device reports Uncategorized here, where Android reports the class the remote
        /// device advertises.
        /// </summary>
        public BluetoothClass BluetoothClass { get; } = new BluetoothClass(MajorDeviceClass.Uncategorized);

        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid)
        {
            return new BluetoothSocket(this, uuid);
        }

        /// <summary>
        /// This does the same as the secure call here; Android's insecure variant skips
        /// authentication and encryption on the link.
        /// </summary>
        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid)
        {
            return new BluetoothSocket(this, uuid);
        }

        internal bool Offers(UUID uuid)
        {
            return SerialPortService.Equals(uuid);
        }

        internal void Attach(BluetoothSocket socket)
        {
            lock (connectedSockets)
            {
                connectedSockets.Add(socket);
            }
        }

        internal void Detach(BluetoothSocket socket)
        {
            lock (connectedSockets)
            {
                connectedSockets.Remove(socket);
            }
        }

        internal int Send(byte[] data)
        {
            BluetoothSocket[] sockets;
            lock (connectedSockets)
            {
                sockets = connectedSockets.ToArray();
            }
            foreach (var socket in sockets)
            {
                socket.Receive(data);
            }
            return sockets.Length;
        }
    }

    public sealed class BluetoothClass : Java.Lang.Object
    {
        internal BluetoothClass(MajorDeviceClass majorDeviceClass)
        {
            MajorDeviceClass = majorDeviceClass;
        }

        public MajorDeviceClass MajorDeviceClass { get; }
    }

    public enum MajorDeviceClass
    {
        Uncategorized = 7936,
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly UUID uuid;
        readonly SocketInputStream input = new SocketInputStream();
        bool closed;

        internal BluetoothSocket(BluetoothDevice device, UUID uuid)
        {
            RemoteDevice = device;
            this.uuid = uuid;
        }

        public BluetoothDevice RemoteDevice { get; }

        public Stream InputStream => input;

        /// <summary>
        /// Blocks until connected; throws IOException if the socket is closed or the device offers
        /// no such service.
        /// </summary>
        public void Connect()
        {
            if (closed)
            {
                throw new IOException("socket closed");
            }
            // The check is only a comparison with the serial port UUID, and success returns at
            // once. Android looks the service up on the remote device and blocks while it
            // connects.
            if (!RemoteDevice.Offers(uuid))
            {
                throw new IOException("read failed, socket might closed or timeout, read ret: -1");
            }
            RemoteDevice.Attach(this);
        }

        public Task ConnectAsync()
        {
            return Task.Run(Connect);
        }

        /// <summary>
        /// A read blocked on the input stream then throws IOException.
        /// </summary>
        public void Close()
        {
            closed = true;
            RemoteDevice.Detach(this);
            input.Close();
        }

        internal void Receive(byte[] data)
        {
            input.Feed(data);
        }
    }

    sealed class SocketInputStream : Stream
    {
        readonly Queue<byte> received = new Queue<byte>();
        bool closed;

        public void Feed(byte[] data)
        {
            lock (received)
            {
                foreach (var b in data)
                {
                    received.Enqueue(b);
                }
                Monitor.PulseAll(received);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                while (received.Count == 0 && !closed)
                {
                    Monitor.Wait(received);
                }
                if (closed)
                {
                    throw new IOException("bt socket closed, read return: -1");
                }
                int n = 0;
                while (n < count && received.Count > 0)
                {
                    buffer[offset + n++] = received.Dequeue();
                }
                return n;
            }
        }

        protected override void Dispose(bool disposing)
        {
            lock (received)
            {
                closed = true;
                Monitor.PulseAll(received);
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
