/*
 * Grants camera permission at once without prompting; the returned task is already completed with
 * true.
 */
using System.Threading.Tasks;

namespace PelsaRix
{
    public class FakePermissionRequests : IPermissionRequests
    {
        public FakePermissionRequests()
        {
        }

        public Task<bool> RequestCameraPermission()
        {
            return Task.FromResult(true);
        }
    }
}
