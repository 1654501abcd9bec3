using System;
using Dalrador.SemVer;

namespace PelsaRix
{
    /// <summary>
    /// These are plain static fields, not const or readonly, so any code can reassign them at run
    /// time.
    /// </summary>
    public static class BuildTimeConstants 
    {
        public static TimeSpan EarlyTaskCompletionThreshold = TimeSpan.FromDays(3.0);

        public static int NumberOfTasksPerTypeToShowOnBatteryDetails = 3;

        /// <summary>
        /// Timespan added to current date time to generate the max date time to consider in generating future tasks.
        /// Some of the generated tasks will have set dates that are far into the future.  This can cause the schedules
        /// to attempt to schedule these tasks very far into the future with a delay timespan that is too long, causing
        /// the scheduler (and the UWP TimeSpan struct) to blow up.  This constant is used to set the maximum
        /// date/time from the current time into which future tasks will be scheduled.
        /// </summary>
        public static TimeSpan FutureTaskGenerationWindow = TimeSpan.FromDays(30.0);

        /// <summary>
        /// The time (in milliseconds) after which the RTC attribute counter should
        /// be considered to have restarted.  This should be a number that a tracker is
        /// very unlikely to be able to reach realistically
        /// </summary>
        public static int UpdateRTCDisconnectionThreshold = 1000;

        /// <summary>
        /// The time after which an updated RTC time should be sent to the tracker.
        /// </summary>
        public static TimeSpan RTCUpdateThreshold = TimeSpan.FromMinutes(5.0);

        /// <summary>
        /// The maximum number of variables allowed in a single SQL query.  Any queries
        /// that take a variable number of IDs (e.g., InClause queries) need to be split along chunks
        /// </summary>
        public static int MaxSqlVariables = 999;

        /// <summary>
        /// Compared by semantic-version order, so 0.18.100 sorts above 0.18.99 and below 0.19.0.
        /// </summary>
        public static SemanticVersion FirmwareV19MinVersion = new SemanticVersion(0, 18, 100);
    }
}
