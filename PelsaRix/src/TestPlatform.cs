/*
 * Implements IPlatform as neither Android nor Apple, with a BLE connection limit that starts at 1
 * and that tests can set.
 */
namespace PelsaRix
{
    public class TestPlatform : IPlatform
    {
        private int maxConnections = 1;
        public int MaxBleConnections
        {
            get => maxConnections;
            set => maxConnections = value;
        }

        /// <summary>
        /// Info builds a new HostDeviceInfo on every read.
        /// </summary>
        public HostDeviceInfo Info => new HostDeviceInfo
        {
            IsAndroid = false,
            IsApple = false,
        };
    }
}
