/*
 * Gives host device info and the maximum BLE connection count.
 */
using Xamarin.Forms;

namespace PelsaRix {
    public interface IPlatform {
        HostDeviceInfo Info { get; }
        int MaxBleConnections { get; }
    }
}
