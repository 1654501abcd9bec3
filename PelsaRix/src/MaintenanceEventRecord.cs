/*
 * Maps the MaintenanceEvent table and stores the equipment an event belongs to in a single
 * EquipmentId column. Older per-type battery, charger and tracker ids live in unmapped backing
 * fields, and EquipmentId falls back to them when no generic id is set. The nested write wrapper
 * holds a MaintenanceEvent and exposes its column values, including the resolved EquipmentId.
 */
using System;
using SQLite;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  [Table("MaintenanceEvent")]
  public class MaintenanceEventRecord : IRecordType
  {
    // Base record attribute mapping
    [PrimaryKey, MaxLength(36)]
    public string Id { get; set; }
    public int OrganizationId { get; set; }
    public string MaintenanceType { get; set; }
    [Indexed]
    public DateTime MaintenanceTime { get; set; }
    public string State { get; set; }
    public bool AutoCreated { get; set; }
    public string LastModifiedBy { get; set; }

    [Indexed, MaxLength(36), NotNull]
    public string EquipmentId { get {
      // Maintain backwards compatibility with previously stored data
      return _equipmentId ?? _batteryId ?? _chargerId ?? _batteryTrackerId;
    } set {
      _equipmentId = value;
    }}
    protected string _equipmentId;

    [Ignore]
    public virtual string BatteryId { get { return _batteryId; } set { _batteryId = value; }}
    protected string _batteryId;

    [Ignore]
    public virtual string ChargerId { get { return _chargerId; } set { _chargerId = value; }}
    protected string _chargerId;

    [Ignore]
    public virtual string BatteryTrackerId { get { return _batteryTrackerId; } set { _batteryTrackerId = value; }}
    protected string _batteryTrackerId;

    [SQLite.Table("MaintenanceEvent")]
    public class WriteWrapper
    {
      public MaintenanceEvent Content;
      public string Id { get { return Content.Id; } set { } }
      public int OrganizationId { get { return Content.OrganizationId; } set { } }
      public string MaintenanceType { get { return Content.MaintenanceType; } set { } }
      public DateTime MaintenanceTime { get { return Content.MaintenanceTime; } set { } }
      public string State { get { return Content.State; } set { } }
      public bool AutoCreated { get { return Content.AutoCreated; } set { } }
      public string LastModifiedBy { get { return Content.LastModifiedBy; } set { } }
      public string EquipmentId { get { return Content.EquipmentId; } set { } }
    }
  }
}
