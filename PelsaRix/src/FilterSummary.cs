/*
 * A compact view of one filter: key, name, whether it has options, and the keys of the options
 * that are active.
 */
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class FilterSummary
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public bool HasOptions { get; set; }
        public IEnumerable<string> ActiveOptions { get; set; }
    }
}
