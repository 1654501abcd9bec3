namespace PelsaRix
{
    /// <summary>
    /// An event log entry that the tracker flagged as critical.
    /// </summary>
    public class CriticalEventReading : EventReading
    {
    }
}
