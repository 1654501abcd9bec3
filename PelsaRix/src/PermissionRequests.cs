using System.Threading.Tasks;

namespace PelsaRix
{
    public class PermissionRequests : IPermissionRequests
    {
        public Task<bool> RequestCameraPermission()
        {
            // On android we don't actually have to do anything, just returned that we have it
            return Task.FromResult<bool>(true);
        }
    }
}
