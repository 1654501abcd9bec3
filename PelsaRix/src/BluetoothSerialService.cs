/*
 * Exposes a Bluetooth serial link to web callers by forwarding connect, disconnect, device listing
 * and the incoming data stream to the injected IBluetoothSerial, which holds any connection state.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class BluetoothSerialService
  {
    /// <summary>
    /// Set once by the constructor; every callback goes through this one instance, so no connection
    /// is tracked in this class.
    /// </summary>
    IBluetoothSerial bluetoothSerial { get; }

    public BluetoothSerialService(IBluetoothSerial bluetoothSerial)
    {
      this.bluetoothSerial = bluetoothSerial;
    }

    [WebCallback]
    public async Task Connect(string device)
    {
      await bluetoothSerial.Connect(device);
    }

    [WebCallback]
    public async Task ConnectInsecure(string device)
    {
      await bluetoothSerial.ConnectInsecure(device);
    }

    [WebCallback]
    public async Task Disconnect()
    {
      await bluetoothSerial.Disconnect();
    }

    [WebCallback]
    public async Task<IEnumerable<Object>> ListDevices()
    {
      // Device entries are passed through untyped and unchanged.
      return await bluetoothSerial.ListDevices();
    }

    /// <summary>
    /// Hands back the device data stream directly; the async wrapper only exists to fit the
    /// WebEvent signature.
    /// </summary>
    [WebEvent]
    public async Task<IObservable<Object>> OnDeviceData()
    {
      return bluetoothSerial.OnDeviceData();
    }
  }
}
