// Stand-in for the Plugin.BLE library (namespace Plugin.BLE): the entry point to the phone's
// Bluetooth LE radio. Here it holds one BluetoothLE whose adapter the launcher sets (the fake
// adapter) and whose state the launcher can change.
using System;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static readonly BluetoothLE current = new BluetoothLE();

        /// <summary>
        /// The one BluetoothLE instance of the process.
        /// </summary>
        public static IBluetoothLE Current
        {
            get { return current; }
        }
    }

    public class BluetoothLE : IBluetoothLE
    {
        private BluetoothState state = BluetoothState.On;

        public event EventHandler<BluetoothStateChangedArgs> StateChanged;

        public IAdapter Adapter { get; set; }

        /// <summary>
        /// Setting a different state raises StateChanged with the new state.
        /// </summary>
        public BluetoothState State
        {
            get { return state; }
            set
            {
                if (state == value)
                {
                    return;
                }
                state = value;
                StateChanged?.Invoke(this, new BluetoothStateChangedArgs(value));
            }
        }
    }
}
