using System.Diagnostics;

namespace PelsaRix
{
    /// <summary>
    /// Tracks read progress for one tracker and estimates time left.
    /// </summary>
    public class BatteryTrackerReadDataStatus
    {
        public string TrackerId { get; }
        public int TotalReadings { get; }
        public int ReadingsProcessed { get; private set; }
        /// <summary>
        /// Stays -1 until an estimate can be made.
        /// </summary>
        public int EstimatedSecondsRemaining { get; private set; }

        private Stopwatch durationTimer;

        public BatteryTrackerReadDataStatus(string trackerId, int totalReadings)
        {
            TrackerId = trackerId;
            TotalReadings = totalReadings;
            ReadingsProcessed = 0;
            EstimatedSecondsRemaining = -1;
            durationTimer = Stopwatch.StartNew();
        }

        public void UpdateFor(int readingsProcessed)
        {
            // readingsProcessed is a running total, not a delta.
            ReadingsProcessed = readingsProcessed;

            // If any reads have come in quicker than this, they are most likely served from hot store on the raptor
            const int minChunkCompletionToLog = 5;

            // Elapsed time since construction, not just the last chunk.
            double elapsedSeconds = durationTimer.Elapsed.TotalSeconds;
            // Estimates only every 50 readings and after 5 seconds, e.g. 20 s for 100 of 500 gives
            // 20*400/100 = 80 s; zero readings give no estimate.
            if (elapsedSeconds > minChunkCompletionToLog && ReadingsProcessed > 0 && ReadingsProcessed % 50 == 0)
            {
                EstimatedSecondsRemaining = (int) (elapsedSeconds * ((double) TotalReadings - ReadingsProcessed) / (double) ReadingsProcessed);
            }
        }
    }
}
