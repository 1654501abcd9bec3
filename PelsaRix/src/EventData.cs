/*
 * Describes one event kind: its name, id, payload type and criticality.
 */
using System;

namespace PelsaRix
{
    public class EventData
    {
        public string EventName { get; set; }
        public EventId EventId { get; set; }
        public Type DataType { get; set; }
        public bool IsCritical { get; set; }
    }
}
