/*
 * Crash reporting contract: force a crash, log messages, and log handled exceptions.
 */
using System;

namespace PelsaRix {
    public interface ICrashReporter {
		void Crash();
		void LogEvent (string message);
        void LogHandledException(string message, Exception ex);
    }
}
