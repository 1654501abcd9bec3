/*
 * One async operation taking a tracker serial, its work registration and a master cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using PelsaRix;

namespace PelsaRix
{
    public interface IConnectionActions
    {
		Task TrackerConnectAndDoWorkTask(string serial, WorkRegistration<string> workRegistration, CancellationToken masterCancellationToken);
    }
}
