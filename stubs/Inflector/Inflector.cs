// Stand-in for the Inflector library (Inflector.Inflector.Pluralize): English plurals, with the
// rules the app's record type names need (as snake_case, e.g. "battery_status").
using System.Text.RegularExpressions;

namespace Inflector
{
    public static class Inflector
    {
        /// <summary>
        /// The first rule whose pattern matches the end of the word applies; a word no rule
        /// matches gets an "s".
        /// </summary>
        private static readonly (Regex Pattern, string Replacement)[] pluralRules =
        {
            // already plural: data
            (new Regex("(data)$", RegexOptions.IgnoreCase), "$1"),
            // status, box, batch, brush: add "es"
            (new Regex("(s|x|ch|sh)$", RegexOptions.IgnoreCase), "$1es"),
            // consonant + y: battery -> batteries
            (new Regex("([^aeiouy])y$", RegexOptions.IgnoreCase), "$1ies"),
        };

        public static string Pluralize(this string word)
        {
            foreach (var rule in pluralRules)
            {
                if (rule.Pattern.IsMatch(word))
                {
                    return rule.Pattern.Replace(word, rule.Replacement, 1);
                }
            }
            return word + "s";
        }
    }
}
