namespace PelsaRix
{
    /// <summary>
    /// Root of every reply read from a tracker, over BLE or through the UART pass-through.
    /// </summary>
    public class Response
    {
        public bool WasSuccessful { get; set; }
    }
}
