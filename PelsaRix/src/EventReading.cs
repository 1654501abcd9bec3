using System;

namespace PelsaRix
{
    /// <summary>
    /// One entry of a tracker's event log. EventID holds an EventId value; Data is the decoded
    /// measurement of that event.
    /// </summary>
    public class EventReading
    {
        public byte EventID { get; set; }
        public bool IsCritical { get; set; }
        public DateTime Timestamp { get; set; }
        public MeasurementUnit Data { get; set; }
    }
}
