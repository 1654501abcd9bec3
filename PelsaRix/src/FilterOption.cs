/*
 * A value type for one choice of a filter: its key, display name and whether it is active.
 */
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public struct FilterOption
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }
}
