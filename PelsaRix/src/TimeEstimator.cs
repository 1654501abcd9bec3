/*
 * Estimates the seconds left to process a known total of readings, scaling the time spent so far
 * by the ratio of readings remaining to readings done.
 */
using System.Diagnostics;

namespace PelsaRix
{
    class TimeEstimator
    {
        private Stopwatch durationTimer;
        private readonly int totalReadings;
        private int readingsProcessed;
        private int lastEstimate;
        private int lastEstimateAt;

        public TimeEstimator(int totalReadings)
        {
            this.totalReadings = totalReadings;
            readingsProcessed = 0;
            lastEstimate = -1;
            lastEstimateAt = 0;
            durationTimer = Stopwatch.StartNew();
        }

        public int GetUpdatedEstimate(int readingsProcessed)
        {
            this.readingsProcessed = readingsProcessed;

            var elapsedSeconds = durationTimer.Elapsed.TotalSeconds;
            // Recomputes only when more than 5 seconds have passed and more than 50 readings have
            // been added since the last estimate; otherwise it returns the previous value, which
            // starts at -1. Since readingsProcessed is then above 50, the division never sees
            // zero. For example, 10 s with 200 of 1000 done gives 10 × 800 / 200 = 40 seconds.
            if (elapsedSeconds > 5 && readingsProcessed - lastEstimateAt > 50)
            {
                lastEstimate = (int) (elapsedSeconds * (totalReadings - readingsProcessed) / readingsProcessed);
                lastEstimateAt = readingsProcessed;
            }

            return lastEstimate;
        }
    }
}
