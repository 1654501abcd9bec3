/*
 * Describes one filter: the table and type it applies to, whether it is required, its option type,
 * and a function that builds a string from a Filter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    ///<summary> Used for the single-shot query in FilterOptionsQuery</summary>
    public class FilterInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string ProxyKey { get; set; }
        public string Table { get; set; }
        public string Type { get; set; }
        public bool Required { get; set; }
        public string OptionType { get; set; }
        /// <summary>
        /// The function supplied here receives the Filter and returns the string the caller uses
        /// for comparison.
        /// </summary>
        public Func<Filter, string> Comparator { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so a new FilterInfo never has null Options.
        /// </summary>
        public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();
    }
}
