/*
 * A maintenance record: a type label and when it took place.
 */
using System;

namespace PelsaRix {
    public class EquipmentHistoryEntry {
        public string MaintenanceType { get; set; }
        public DateTime MaintenanceTime { get; set; }
    }
}
