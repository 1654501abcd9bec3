/*
 * Reports Android as the host and a limit of three simultaneous BLE connections.
 */
namespace PelsaRix
{
    public class DroidPlatform : IPlatform
    {
        public int MaxBleConnections { get; } = 3;

        public HostDeviceInfo Info => new HostDeviceInfo
        {
            IsAndroid = true,
            IsApple = false
        };
    }
}
