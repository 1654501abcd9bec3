/*
 * Per-table sync settings: the record type, whether batch creation is allowed, and whether entries
 * are deleted after syncing.
 */
using SQLite;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class SyncInfo
    {
        public string RecordType { get; set; }
        public bool AllowsBatchCreate { get; set; }
        public bool DeleteAfterSync { get; set; }
    }
}
