/*
 * Derives the battery and charger ids from the generic equipment id using a ResourceType tag that
 * is kept out of JSON, while the setters still write the inherited per-type fields.
 */
using SQLite;
using Newtonsoft.Json;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  public class MaintenanceTask : MaintenanceTaskRecord
  {
    [JsonIgnore]
    public string ResourceType { get; set; }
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

    public MaintenanceTask(){}
  }
}
