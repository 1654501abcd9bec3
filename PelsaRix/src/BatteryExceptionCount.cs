/*
 * Pairs a battery's identifier and id with a count and its last observation time.
 */
using System;

namespace PelsaRix
{
    public class BatteryExceptionCount
    {
        public string BatteryIdentifier { get; set; }
        public string BatteryId { get; set; }

        public int Count { get; set; }
        public DateTime LastObservedAt { get; set; }
    }
}
