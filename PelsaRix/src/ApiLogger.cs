/*
 * Prefixes each message with "API: " and passes it, along with its format values, to the injected
 * log printer.
 */
using System;

namespace PelsaRix
{
    public class ApiLogger
    {
        private ILogPrinter logger { get; }
        public ApiLogger(ILogPrinter logger)
        {
            this.logger = logger;
        }
        public void Print(String str, params object[] values)
        {
            var newStr = "API: " + str;
            // debug print
            logger.Print(newStr, values);
        }
    }
}
