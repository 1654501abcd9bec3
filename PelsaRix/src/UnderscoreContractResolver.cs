/*
 * Newtonsoft contract resolver that writes property names in lower snake_case.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Serialization;

namespace PelsaRix
{
    public class UnderscoreContractResolver : DefaultContractResolver
    {
        protected override string ResolvePropertyName(string propertyName)
        {
            // Underscores split a lower-to-upper change and an acronym's end, e.g. ApiHost becomes
            // api_host and HTMLParser becomes html_parser.
            return Regex.Replace(propertyName, "([A-Z])([A-Z][a-z])|([a-z0-9])([A-Z])", "$1$3_$2$4").ToLower();
        }
    }
}
