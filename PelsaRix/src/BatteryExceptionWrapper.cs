/*
 * Plain record of one battery exception: battery, description, time and exception id.
 */
using System;

namespace PelsaRix
{
    public class BatteryExceptionWrapper
    {
        public string batteryIdentifier { get; set; }
        public string description { get; set; }
        public DateTime timestamp { get; set; }
        public string exceptionId { get; set; }
        public string batteryId { get; set; }
    }
}
