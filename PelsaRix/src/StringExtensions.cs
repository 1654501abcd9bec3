/*
 * Converts identifiers between PascalCase and snake_case.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace PelsaRix
{
    public static class StringExtensions
    {
		public static string PascalCaseToSnakeCase(this String source)
        {
            // "MyValue" becomes "my_value"; "HTMLParser" becomes "html_parser", because a capital
            // followed by a capital and a lowercase letter also splits.
            return Regex.Replace(source, @"([A-Z])([A-Z][a-z])|([a-z0-9])([A-Z])", "$1$3_$2$4").ToLower();
        }

        public static string ToPascalCase(this String source)
        {
            return source.ToTitleCase().Replace("_", string.Empty);
        }

        public static String ToTitleCase(this String str)
        {
            // The result depends on the current thread's culture.
            return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(str.ToLower());
        }
    }
}
