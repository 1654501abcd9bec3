/*
 * Two public flags for the host platform, both false until set.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class HostDeviceInfo
    {
        public bool IsApple, IsAndroid;
    }
}
