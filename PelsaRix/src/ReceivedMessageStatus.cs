/*
 * Four receive states; Receiving is zero, the default value.
 */
using PelsaRix;

namespace PelsaRix
{
	public enum ReceivedMessageStatus
	{
		Receiving,
		Complete,
		RequiresNack,
		Error
	}
}
