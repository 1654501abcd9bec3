/*
 * Hands the host platform's device information to the web layer, wrapping the injected platform's
 * Info in an already completed task.
 */
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.BLE;
using Plugin.Connectivity;
using Dalrador.SemVer;
using Xamarin.Forms;

namespace PelsaRix
{
    [HasWebCallbacks]
    public class DeviceInfoService
    {

        IPlatform device { get; }
      

        public DeviceInfoService(
            IPlatform device
        )
        {
            this.device = device;
        }


        [WebCallback]
        public Task<HostDeviceInfo> GetInfo()
            => Task.FromResult(device.Info);

    }
}
