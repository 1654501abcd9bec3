/*
 * Exception for a failed connection attempt, carrying a cause beside the usual message and inner
 * exception.
 */
using System;

namespace PelsaRix {
    public class ConnectionAttemptException : Exception {
        public ConnectionAttemptException() { }
        public ConnectionAttemptException(string message) : base(message) { }
        /// <summary>
        /// The base message is empty here.
        /// </summary>
        public ConnectionAttemptException(Exception innerException) : base("", innerException) { }
        public ConnectionAttemptException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// No constructor sets this, so assign it after construction.
        /// </summary>
        public ConnectionFailureCause Cause { get; set; }
    }
}
