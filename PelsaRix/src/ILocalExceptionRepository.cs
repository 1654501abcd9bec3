/*
 * Asynchronously finds a LocalException by exception type and battery id.
 */
using System.Threading.Tasks;

namespace PelsaRix {
    public interface ILocalExceptionRepository {
        Task<LocalException> GetAppendableExceptionForType(string exceptionType, string batteryId);
    }
}
