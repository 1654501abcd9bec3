/*
 * Asynchronously finds a BatteryException by exception type and battery id.
 */
using System.Threading.Tasks;

namespace PelsaRix {
    public interface IBatteryExceptionRepository {
        Task<BatteryException> GetAppendableExceptionForType(string exceptionType, string batteryId);
    }
}
