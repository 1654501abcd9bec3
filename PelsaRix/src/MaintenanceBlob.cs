/*
 * Struct for one maintenance entry: equipment id, state, optional time, raw JSON and an
 * auto-created flag.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PelsaRix {
    public struct MaintenanceBlob {
        public string EquipmentId;
        public string State;
        public DateTime? MaintenanceTime;
        public JToken JsonData;
        public bool AutoCreated;
    }
}
