/*
 * Extends the stored battery row with values that queries fill in. Queries supply comma-joined id
 * lists for related maintenance events, tasks, scheduled tasks and readings, and each list is also
 * exposed as a split sequence. The class adds status and tracker references as well. The joined
 * strings are hidden from JSON, and the SQLite mapping skips the split sequences.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  public class Battery : BatteryRecord
  {
    // Virtual attribute set during query
    [JsonIgnore]
    public string MaintenanceEventIdsString { get; set; }

    [Ignore]
    public IEnumerable<string> MaintenanceEventIds { get {
      // A null string gives an empty sequence and "a,b" gives two ids, while an empty string gives
      // one empty entry.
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

    // Virtual attribute set during query
    [JsonIgnore]
    public string BatteryReadingIdsString { get; set; }
    [Ignore]
    public IEnumerable<string> BatteryReadingIds { get {
      return BatteryReadingIdsString?.Split(',') ?? new string[]{};
    } }

    public string BatteryStatusId { get; set; }

    public string BatteryTrackerId { get; set; }

    public string BatteryTrackerSerial { get; set; }

    public Battery(){}
  }
}
