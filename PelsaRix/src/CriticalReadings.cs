/*
 * Outcome of a critical-event read: success flag, tracker and battery, last read exception index,
 * readings.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public class CriticalReadings
    {
        public bool WasSuccessful { get; set; }
        public string TrackerId { get; set; }
        public string BatteryId { get; set; }
        public string TrackerSerial { get; set; }
        public int LastReadExceptionIndex { get; set; }
        public IEnumerable<CriticalEventReading> Readings { get; set; }
    }
}
