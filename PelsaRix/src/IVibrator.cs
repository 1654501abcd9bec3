/*
 * Two async vibration patterns, affirm and reject.
 */
using System.Threading.Tasks;

namespace PelsaRix {
	public interface IVibrator {
		Task VibrateAffirm();
		Task VibrateReject();
	}
}
