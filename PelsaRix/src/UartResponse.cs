/*
 * The reply type stored in UartCommand.Result.
 */
namespace PelsaRix
{
	public class UartResponse : Response
	{
	}
}
