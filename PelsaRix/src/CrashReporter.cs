/*
 * Sends app events and handled exceptions to App Center Analytics. A handled exception goes as a
 * "HandledException" event whose properties are the exception type, the caller's message, the
 * exception message and the stack trace. Crash throws a plain Exception.
 */
using System;
using Microsoft.AppCenter.Analytics;
using System.Collections.Generic;

namespace PelsaRix
{
    public class CrashReporter : ICrashReporter
    {
        public CrashReporter()
        {
        }

        public void Crash()
        {
            throw new Exception("Crash");
        }

        public void LogEvent(string message)
        {
            Analytics.TrackEvent(message);
        }
        public void LogHandledException(string message, Exception ex)
        {
            var properties = new Dictionary<string, string>();
            properties.Add("Type", ex.GetType().ToString());
            properties.Add("DeveloperMessage", message);
            properties.Add("Message", ex.Message);
            // StackTrace is null for an exception that was never thrown.
            properties.Add("StackTrace", ex.StackTrace);

            Analytics.TrackEvent("HandledException", properties);
        }
    }
}
