/*
 * Maps the MaintenanceTask table. A task links to its scheduled task through an indexed column and
 * to equipment through one EquipmentId column that falls back to older battery or charger fields.
 * The nested write wrapper is built around a MaintenanceTask and reads its column values.
 */
using System;
using SQLite;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  [Table("MaintenanceTask")]
  public class MaintenanceTaskRecord : IRecordType
  {
    [PrimaryKey, MaxLength(36)]
    public string Id { get; set; }
    public DateTime DueDate { get; set; }
    /// <summary>
    /// Nullable. The repository queries test completed = 0, so a row with a null value counts as
    /// neither completed nor pending there.
    /// </summary>
    public bool? Completed { get; set; }
    public string MaintenanceType { get; set; }
    [Indexed]
    public string ScheduledMaintenanceTaskId { get; set; }

    [Indexed, MaxLength(36), NotNull]
    public string EquipmentId {
      get {
        // Maintain backwards compatibility with previously stored data
        return _equipmentId ?? _batteryId ?? _chargerId;
      } set {
        _equipmentId = value;
      }
    }
    protected string _equipmentId;

    [Ignore]
    public virtual string BatteryId { get { return _batteryId; } set { _batteryId = value; }}
    protected string _batteryId;

    [Ignore]
    public virtual string ChargerId { get { return _chargerId; } set { _chargerId = value; }}
    protected string _chargerId;

    [SQLite.Table("MaintenanceTask")]
    public class WriteWrapper
    {
      public MaintenanceTask MaintenanceTask;

      public WriteWrapper(MaintenanceTask t)
      {
        MaintenanceTask = t;
      }

      public string Id { get { return MaintenanceTask.Id; } set { } }
      public DateTime DueDate { get { return MaintenanceTask.DueDate; } set { } }
      public bool? Completed { get { return MaintenanceTask.Completed; } set { } }
      public string MaintenanceType { get { return MaintenanceTask.MaintenanceType; } set { } }
      public string ScheduledMaintenanceTaskId { get { return MaintenanceTask.ScheduledMaintenanceTaskId; } set { } }
      public string EquipmentId { get { return MaintenanceTask.EquipmentId; } set { } }
    }
  }
}
