/*
 * Appends timestamped lines to a log file in the personal folder and echoes each message to the
 * console.
 */
using System;
using System.IO;

namespace PelsaRix
{    
    public static class LogPersist
    {
 
        static object logLock = new object();
        /// <summary>
        /// The name is fixed once, when the type is first initialized, so a long-running process
        /// keeps writing to that first day's file.
        /// </summary>
        static string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), String.Format("{0}-log.txt", DateTime.Now.ToString("yyyy-MM-dd")));

        public static void Write(string s, params object[] values)
        {
            lock (logLock)
            {
                // Formats only when values are given, so a message containing braces but no
                // arguments is written as it is.
                string text = values.Length != 0 ? string.Format(s, values) : s;
                File.AppendAllText(logFile, string.Format("{0}: {1}\n", DateTime.Now, text));
                System.Console.WriteLine(text);
            }
        }
    }
}
