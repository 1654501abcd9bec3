using System;
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;
using System.Collections.Immutable;
using System.Linq;

namespace PelsaRix
{
  /// <summary>
  /// A schedule whose equipment links are held in EquipmentIdsString, a comma-joined list read from
  /// the FindAllQuery join.
  /// </summary>
  public class ScheduledMaintenanceTask : ScheduledMaintenanceTaskRecord
  {
    [JsonIgnore]
    public string ResourceType { get; set; }

    // Serialization-specific implementation of a has_many relationship.
    // The EquipmentIds getter converts it into an array
    // Virtual attribute set during query
    [JsonIgnore]
    public string EquipmentIdsString { get; set; }

    // Virtual attribute set during query
    [JsonIgnore]
    public string MaintenanceTaskIdsString { get; set; }

    [JsonIgnore]
    [Ignore]
    public IEnumerable<string> EquipmentIds { get {
      return EquipmentIdsString?.Split(',') ?? new string[]{};
    } }

    [Ignore]
    public IEnumerable<string> ChargerIds { get {
      // All equipment on a schedule is treated as sharing one ResourceType, so the whole list goes
      // to either chargers or batteries.
      if(ResourceType != "charger") {
        return new string[]{};
      }
      return EquipmentIds;
    } }

    [Ignore]
    public IEnumerable<string> BatteryIds { get {
      if(ResourceType != "battery") {
        return new string[]{};
      }
      return EquipmentIds;
    } }

    /// <summary>
    /// Appends without checking for duplicates. Adding "b1" twice gives "b1,b1".
    /// </summary>
    public void AddBattery(string batteryId)
    {
      if(EquipmentIdsString == null || EquipmentIdsString == "") {
        this.EquipmentIdsString = batteryId;
      }
      else {
        this.EquipmentIdsString = this.EquipmentIdsString + "," + batteryId;
      }
    }

    /// <summary>
    /// Removes every entry equal to the id. Example: "a,b,c" minus "b" gives "a,c"; an empty
    /// list becomes null.
    /// </summary>
    public void RemoveBattery(string batteryId)
    {
      if(EquipmentIdsString != null && EquipmentIdsString != "") {
        var remaining = EquipmentIds.Where(id => id != batteryId);
        this.EquipmentIdsString = remaining.Any() ? string.Join(",", remaining) : null;
      }
    }

    [Ignore]
    public IEnumerable<string> MaintenanceTaskIds { get {
      return MaintenanceTaskIdsString?.Split(',') ?? new string[]{};
    } }

    [Ignore]
    public Boolean DisableAutoSchedule { get; } = true;

    public ScheduledMaintenanceTask(){}
  }
}
