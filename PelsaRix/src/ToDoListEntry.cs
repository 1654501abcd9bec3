/*
 * Holds one to-do row. Equipment ids arrive as one comma-separated string that is excluded from
 * JSON, and the split list is serialized in its place.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class ToDoListEntry
    {
        public string MaintenanceType {get;set;}
        public string ObjectType {get;set;}
        public DateTime DueDate {get;set;}
        public int EquipmentCount {get;set;}
        public string Identifier {get;set;}
        public string LocationDesc {get;set;}
        public string SubLocation1Desc {get;set;}
        public string SubLocation2Desc {get;set;}
        public bool HasWarning {get;set;}

        [JsonIgnore]
        public string EquipmentIdsString {get;set;}
        public IEnumerable<string> EquipmentIds {
            get
            {
                if (EquipmentIdsString == null) { return null; }
                // For example, "a,b" gives ["a","b"]. An empty string gives one empty entry, and
                // null gives null.
                return EquipmentIdsString.Split(',');
            }
        }
    }
}
