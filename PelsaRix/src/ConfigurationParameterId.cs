/*
 * Byte-sized configuration parameter ids numbered 1 to 36 with no gaps. They are grouped by area:
 * fluid 1–4, ambient 5–8, battery 9–17, angle and axis 18–24, impact 25–26, BTLE 27–28, and
 * pressure and current 29–36.
 */
namespace PelsaRix
{
    public enum ConfigurationParameterId : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a default value of 0 names no parameter.
        /// </summary>
        FLUID_SAMPLE_RATE = 1,
        FLUID_DUTY_CYCLE = 2,
        FLUID_HTL_DEBOUNCE = 3,
        FLUID_LTH_DEBOUNCE = 4,
        AMBIENT_SAMPLE_RATE = 5,
        AMBIENT_AVG_WINDOW = 6,
        AMBIENT_TEMP_CHANGE_THRSHD = 7,
        AMBIENT_OVER_TEMP_THRSHD = 8,
        BATT_SAMPLE_RATE = 9,
        BATT_AVG_WINDOW = 10,
        BATT_PLUS_CHANGE_THRSHD = 11,
        BATT_PLUS_OVER_V_THRSHD = 12,
        BATT_PLUS_UNDER_V_THRSHD = 13,
        BATT_HALF_SAMPLE_RATE = 14,
        BATT_HALF_AVG_WINDOW = 15,
        BATT_HALF_IMBALANCE_THRESHD = 16,
        BATT_HALF_IMBALANCE_HYST = 17,
        ANGLE_SAMPLE_RATE = 18,
        ANGLE_AVG_WINDOW = 19,
        ANGLE_CHANGE_THRSHD = 20,
        MAX_ANGLE_THRSHD = 21,
        X_AXIS_ZERO_CONFIG = 22,
        Y_AXIS_ZERO_CONFIG = 23,
        Z_AXIS_ZERO_CONFIG = 24,
        IMPACT_SAMPLE_RATE_CONFIG = 25,
        IMPACT_THRSHD = 26,
        BTLE_MAX_TX_PWR_LVL_CONFIG = 27,
        BTLE_ADV_INTERVAL_CONFIG = 28,
        WATER_PRESSURE_SAMPLE_RATE = 29,
        WATER_PRESSURE_CALIBRATION_OFFSET = 30,
        WATER_PRESSURE_THRESHOLD = 31,
        BATTERY_CURRENT_EVENT_RATE = 32,
        BATTERY_CURRENT_CAL_OFFSET = 33,
        PRESSURE_HYSTERESIS = 34,
        PRESSURE_WINDOW_LEN = 35,
        PRESSURE_PK_PK_THRSHD = 36,
    }
}
