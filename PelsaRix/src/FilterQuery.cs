/*
 * A value type pairing SQL text with the list of arguments that fill its placeholders.
 */
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public struct FilterQuery
    {
        public string Query { get; set; }
        public List<object> Args { get; set; }
    }
}
