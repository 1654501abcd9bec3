// Stand-in for the Plugin.BLE library (namespace Plugin.BLE.Abstractions.EventArgs): the
// arguments of the adapter, radio and characteristic events.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; set; }
    }

    /// <summary>
    /// Plugin.BLE's class also carries an ErrorMessage; this stub has none.
    /// </summary>
    public class DeviceErrorEventArgs : DeviceEventArgs
    {
    }

    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState newState)
        {
            NewState = newState;
        }

        public BluetoothState NewState { get; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic)
        {
            Characteristic = characteristic;
        }

        public ICharacteristic Characteristic { get; }
    }
}
