/*
 * A value type grouping a filter's key and display name with the sequence of choices it offers.
 */
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public struct FilterOptions
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public IEnumerable<FilterOption> Options { get; set; }
    }
}
