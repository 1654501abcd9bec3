/*
 * Extends the stored charger row with comma-joined id lists for related maintenance events, tasks
 * and scheduled tasks. Queries fill these lists in and they are hidden from JSON, and each is
 * split into a sequence that the SQLite mapping skips.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  public class Charger : ChargerRecord
  {
    // Virtual attribute set during query
    [JsonIgnore]
    public string MaintenanceEventIdsString { get; set; }
    [Ignore]
    public IEnumerable<string> MaintenanceEventIds { get {
      // A null string yields an empty sequence instead of null.
      return MaintenanceEventIdsString?.Split(',') ?? new string[]{};
    } }

    // Virtual attribute set during query
    [JsonIgnore]
    public string MaintenanceTaskIdsString { get; set; }
    [Ignore]
    public IEnumerable<string> MaintenanceTaskIds { get {
      return MaintenanceTaskIdsString?.Split(',') ?? new string[]{};
    } }

    // Virtual attribute set during query
    [JsonIgnore]
    public string ScheduledMaintenanceTaskIdsString { get; set; }
    [Ignore]
    public IEnumerable<string> ScheduledMaintenanceTaskIds { get {
      return ScheduledMaintenanceTaskIdsString?.Split(',') ?? new string[]{};
    } }

    public Charger(){}
  }
}
