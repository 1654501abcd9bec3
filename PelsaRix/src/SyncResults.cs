/*
 * Outcome of a sync: the event readings, a success flag and the last read exception index.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public class SyncResults
    {
        public IEnumerable<EventReading> Readings { get; set; }
        public bool WasSuccessful { get; set; }
        public int LastReadExceptionIndex { get; set; }
    }
}
