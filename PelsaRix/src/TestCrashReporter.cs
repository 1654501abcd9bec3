/*
 * ICrashReporter that only writes to the console and reports nothing elsewhere.
 */
using System;

namespace PelsaRix
{
    public class TestCrashReporter : ICrashReporter
    {
        public void Crash()
        {
            Console.WriteLine("Crash");
        }

        public void LogEvent(string message)
        {
            // Prints a fixed word, so the message passed in is not shown.
            System.Console.WriteLine("LogEvent");
        }

        public void LogHandledException(string message, Exception ex)
        {
            System.Console.WriteLine($"LogHandledException: {message} - {ex}");
        }
    }
}
