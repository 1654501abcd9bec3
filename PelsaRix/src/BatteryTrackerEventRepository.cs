/*
 * Maps numeric event ids to an event name and an associated type. EventInfoForId turns a raw
 * number into an EventId and returns the matching table entry, or the default when the number is
 * not listed.
 */
using System.Collections.Generic;

namespace PelsaRix
{
  public class BatteryTrackerEventRepository 
  {
    /// <summary>
    /// Casts without a range check. An unlisted number becomes an EventId that TryGetValue cannot
    /// find, which leaves eventInfo at its default; that default is returned rather than an
    /// exception being thrown.
    /// </summary>
    public static EventData EventInfoForId(int id) 
    {
      Events.TryGetValue((EventId)id, out var eventInfo);
      return eventInfo;
    }

    /// <summary>
    /// Each EventName spells out the enum member's name, and each EventId repeats its key. Several
    /// events share a DataType: HEARTBEAT and POWER_LOSS both use NoMeasurement, the drain and
    /// charge events both use Capacity, and the probe and accelerometer error events both use
    /// HardwareError.
    /// </summary>
    public static Dictionary<EventId, EventData> Events = new Dictionary<EventId, EventData> 
    {
      {
        EventId.HEARTBEAT, 
        new EventData { 
          EventName = "HEARTBEAT", 
          EventId = EventId.HEARTBEAT, 
          DataType = typeof(NoMeasurement) 
        }
      }, {
        EventId.AVG_BATTERY_VOLTAGE, 
        new EventData { 
          EventName = "AVG_BATTERY_VOLTAGE", 
          EventId = EventId.AVG_BATTERY_VOLTAGE, 
          DataType = typeof(Voltage) 
        }
      }, {
        EventId.HALF_BATTERY_VOLTAGE_IMBALANCE, new EventData { 
          EventName = "HALF_BATTERY_VOLTAGE_IMBALANCE", 
          EventId = EventId.HALF_BATTERY_VOLTAGE_IMBALANCE, 
          DataType = typeof(VoltageDifference) 
        }
      }, {
        EventId.BATTERY_CAPACITY_DRAIN, new EventData { 
          EventName = "BATTERY_CAPACITY_DRAIN", 
          EventId = EventId.BATTERY_CAPACITY_DRAIN, 
          DataType = typeof(Capacity) 
        }
      }, {
        EventId.BATTERY_CAPACITY_CHARGE, new EventData { 
          EventName = "BATTERY_CAPACITY_CHARGE", 
          EventId = EventId.BATTERY_CAPACITY_CHARGE, 
          DataType = typeof(Capacity) 
        }
      }, {
        EventId.BATTERY_CAPACITY_DURATIONS, new EventData { 
          EventName = "BATTERY_CAPACITY_DURATIONS", 
          EventId = EventId.BATTERY_CAPACITY_DURATIONS, 
          DataType = typeof(CapacityDurations) 
        }
      }, {
        EventId.AVG_AMBIENT_TEMP, new EventData { 
          EventName = "AVG_AMBIENT_TEMP", 
          EventId = EventId.AVG_AMBIENT_TEMP, 
          DataType = typeof(Temperature) 
        }
      }, {
        EventId.AVG_FLUID_LEVEL, new EventData { 
          EventName = "AVG_FLUID_LEVEL", 
          EventId = EventId.AVG_FLUID_LEVEL, 
          DataType = typeof(FluidLevel) 
        }
      }, {
        EventId.BATTERY_ANGLE, new EventData { 
          EventName = "BATTERY_ANGLE", 
          EventId = EventId.BATTERY_ANGLE, 
          DataType = typeof(Angle) 
        }
      }, {
        EventId.BATTERY_IMPACT, new EventData { 
          EventName = "BATTERY_IMPACT", 
          EventId = EventId.BATTERY_IMPACT, 
          DataType = typeof(Impact) 
        }
      }, {
        EventId.WATER_PRESSURE, new EventData { 
          EventName = "WATER_PRESSURE", 
          EventId = EventId.WATER_PRESSURE, 
          DataType = typeof(WaterPressure) 
        }
      }, {
        EventId.POWER_LOSS, new EventData { 
          EventName = "POWER_LOSS", 
          EventId = EventId.POWER_LOSS, 
          DataType = typeof(NoMeasurement) 
        }
      }, {
        EventId.PROBE_HW_ERROR, new EventData { 
          EventName = "PROBE_HW_ERROR", 
          EventId = EventId.PROBE_HW_ERROR, 
          DataType = typeof(HardwareError) 
        }
      }, {
        EventId.ACCELEROMETER_HW_ERROR, new EventData { 
          EventName = "ACCELEROMETER_HW_ERROR", 
          EventId = EventId.ACCELEROMETER_HW_ERROR, 
          DataType = typeof(HardwareError) 
        }
      }
    };
  }
}
