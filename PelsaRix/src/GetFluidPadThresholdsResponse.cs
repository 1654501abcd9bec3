/*
 * Holds the thresholds decoded by GetFluidPadThresholdsCommand, in reply order.
 */
namespace PelsaRix
{
	public class GetFluidPadThresholdsResponse : UartResponse
	{
	    public ushort[] Thresholds {get; set;}    
	}
}
