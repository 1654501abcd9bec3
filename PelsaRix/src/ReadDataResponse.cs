using System;
using System.Collections.Generic;

namespace PelsaRix
{
    /// <summary>
    /// Event log entries FirstIndex to LastIndex. A reply with no events leaves Readings empty.
    /// Exception is set when decoding stopped early; the readings before it are kept.
    /// </summary>
    public class ReadDataResponse : Response
    {
        public int FirstIndex { get; set; }
        public int LastIndex { get; set; }
        public IEnumerable<EventReading> Readings { get; set; } = new EventReading[0];
        public Exception Exception { get; set; }
    }
}
