/*
 * Byte-sized event log identifiers numbered 0x00 to 0x0D with no gaps; HEARTBEAT is 0x00, so a
 * zeroed byte maps to it.
 */
namespace PelsaRix {
    public enum EventId : byte {
        HEARTBEAT = 0x00,
        AVG_BATTERY_VOLTAGE = 0x01,
        HALF_BATTERY_VOLTAGE_IMBALANCE = 0x02,
        BATTERY_CAPACITY_DRAIN = 0x03,
        BATTERY_CAPACITY_CHARGE = 0x04,
        BATTERY_CAPACITY_DURATIONS = 0x05,
        AVG_AMBIENT_TEMP = 0x06,
        AVG_FLUID_LEVEL = 0x07,
        BATTERY_ANGLE = 0x08,
        BATTERY_IMPACT = 0x09,
        WATER_PRESSURE = 0x0A,
        POWER_LOSS = 0x0B,
        PROBE_HW_ERROR = 0x0C,
        ACCELEROMETER_HW_ERROR = 0x0D
    }
}
