/*
 * Writes log lines to the console and treats s as a format string only when values are given, so
 * braces in a plain message print as they are.
 */
using System;


namespace PelsaRix
{
    public class LogPrinter : ILogPrinter
    {
        public void Print(string s, params object[] values)
        {
            string output;

            if (values.Length > 0)
            {
                output = string.Format(s, values);
            }
            else
            {
                output = s;
            }

            Console.WriteLine(output);
        }
    }
}
