/*
 * A row shape with one string column, Field, for query results that yield a single field.
 */
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class DistinctFieldsResults
    {
        public string Field { get; set; }
    }
}
