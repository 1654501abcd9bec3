/*
 * Asks for camera permission asynchronously and returns a bool result.
 */
using System.Threading.Tasks;

namespace PelsaRix {
    public interface IPermissionRequests {
        Task<bool> RequestCameraPermission();
    }
}
