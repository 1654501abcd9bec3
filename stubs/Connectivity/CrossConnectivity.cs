// Stand-in for Xam.Plugin.Connectivity (Plugin.Connectivity.CrossConnectivity and
// Plugin.Connectivity.Abstractions.IConnectivity): whether the device has a network, read from
// this machine's network interfaces.
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        private static readonly IConnectivity current = new ConnectivityImplementation();

        public static IConnectivity Current
        {
            get { return current; }
        }
    }

    public class ConnectivityImplementation : IConnectivity
    {
        /// <summary>
        /// True while some network interface other than loopback is up.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Any(i => i.OperationalStatus == OperationalStatus.Up
                              && i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            }
        }
    }
}
