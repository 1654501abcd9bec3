/*
 * Flat view of a maintenance item: location path, event state, barcode, due time and last
 * maintained time.
 */
using Newtonsoft.Json;
using System;

namespace PelsaRix
{
    public class MaintenanceListItem
    {
        public string Id { get; set; }

        public string Identifier { get; set; }
        public string Location { get; set; }
        public string SubLocation1 { get; set; }
        public string SubLocation2 { get; set; }

        public string MaintenanceEventState { get; set; }
        public string BarcodeString { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? LastMaintainedTime { get; set; }


        /// <summary>
        /// JsonIgnore keeps these two ids out of Newtonsoft.Json serialization and stops them from
        /// being filled from JSON, so they are set only in code.
        /// </summary>
        [JsonIgnore]
        public string MaintenanceTaskId { get; set; }
        [JsonIgnore]
        public string MaintenanceEventId { get; set; }
    }
}
