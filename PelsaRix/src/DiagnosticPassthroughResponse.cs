namespace PelsaRix
{
    /// <summary>
    /// Reply to a DiagnosticPassthroughCommand. WasSuccessful tells whether a well-formed UART
    /// reply came back over BLE; Response is that reply as the wrapped UartCommand parsed it (its
    /// own WasSuccessful tells whether the UART command succeeded).
    /// </summary>
    public class DiagnosticPassthroughResponse : Response
    {
        public UartResponse Response { get; set; }
    }
}
