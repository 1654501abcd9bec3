/*
 * One reading tied to an event: an integer value, a critical flag and its timestamp.
 */
using System;
using Newtonsoft.Json;
using SQLite;

namespace PelsaRix
{
    public class TestEventReading
    {
        public string EventId { get; set; }

        public int Value { get; set; }

        public bool IsCritical { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
