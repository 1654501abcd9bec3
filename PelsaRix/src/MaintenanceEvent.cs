using SQLite;
using Newtonsoft.Json;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  /// <summary>
  /// Stores a single EquipmentId and projects it onto the typed id property that matches
  /// ResourceType.
  /// </summary>
  public class MaintenanceEvent : MaintenanceEventRecord
  {
    /**
     * Virtual attribute to store an identifier that gets immediately replaced with an Id
     * once an equipment is synced or created on the server.
     */
    public string DataId { get; set; }

    /**
     * Specifies the resource type this MaintenanceEvent was recorded for.
     * Used in conjunction with an equiment Id to produce
     * the underlying XId attribute value.
     */
    [JsonIgnore]
    public string ResourceType { get; set; }
    /// <summary>
    /// Returns EquipmentId only for battery events. Setting it writes the legacy field, which
    /// EquipmentId reads only when _equipmentId is null.
    /// </summary>
    public override string BatteryId {
      get {
        if(this.ResourceType == "battery") {
          return this.EquipmentId;
        }
        return null;
      }
      set {
        base.BatteryId = value;
      }
    }
    public override string ChargerId {
      get {
        if(this.ResourceType == "charger") {
          return this.EquipmentId;
        }
        return null;
      }
      set {
        base.ChargerId = value;
      }
    }
    /// <summary>
    /// Matches the value "battery_tracker" exactly. Any other resource type reads as null.
    /// </summary>
    public override string BatteryTrackerId {
      get {
        if(this.ResourceType == "battery_tracker") {
          return this.EquipmentId;
        }
        return null;
      }
      set {
        base.BatteryTrackerId = value;
      }
    }
    public MaintenanceEvent(){}
  }
}
