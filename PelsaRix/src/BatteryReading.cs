/*
 * Stores battery readings in the SQLite "BatteryReading" table and names the string codes a
 * reading's type can take. BatteryReading adds nothing to BatteryReadingRecord, so both describe
 * the same row. The nested WriteWrapper maps to the same table and exposes every column by reading
 * through to a held record, while its setters throw values away. This lets one wrapper instance be
 * pointed at each record in turn when rows are written.
 */
using SQLite;
using System;
using Newtonsoft.Json;

namespace PelsaRix {
    /// <summary>
    /// These are plain string constants, not an enum. ReadingType is a free string, so nothing in
    /// the record limits it to these codes.
    /// </summary>
    public class BatteryReadingType {
        public const string HEARTBEAT = "HEARTBEAT";
        public const string AVG_BATTERY_VOLTAGE = "AVG_BATTERY_VOLTAGE";
        public const string HALF_BATTERY_VOLTAGE_IMBALANCE = "HALF_BATTERY_VOLTAGE_IMBALANCE";
        public const string BATTERY_CAPACITY_DRAIN = "BATTERY_CAPACITY_DRAIN";
        public const string BATTERY_CAPACITY_CHARGE = "BATTERY_CAPACITY_CHARGE";
        public const string BATTERY_CAPACITY_DURATIONS = "BATTERY_CAPACITY_DURATIONS";
        public const string AVG_AMBIENT_TEMP = "AVG_AMBIENT_TEMP";
        public const string AVG_FLUID_LEVEL = "AVG_FLUID_LEVEL";
        public const string BATTERY_ANGLE = "BATTERY_ANGLE";
        public const string BATTERY_IMPACT = "BATTERY_IMPACT";
        public const string WATER_PRESSURE = "WATER_PRESSURE";
        public const string POWER_LOSS = "POWER_LOSS";
        public const string PROBE_HW_ERROR = "PROBE_HW_ERROR";
        public const string ACCELEROMETER_HW_ERROR = "ACCELEROMETER_HW_ERROR";
    }
    public class BatteryReading : BatteryReadingRecord {}

    [Table("BatteryReading")]
    public class BatteryReadingRecord : IRecordType {
        /// <summary>
        /// Both ids are capped at 36 characters, the length of a GUID in its usual hyphenated text
        /// form.
        /// </summary>
        [PrimaryKey]
        [MaxLength(36)]
        public string Id { get; set; }
        [Indexed]
        [MaxLength(36)]
        [NotNull]
        public string BatteryId { get; set; }
        [Indexed]
        public DateTime TakenAt { get; set; }
        public string ReadingType { get; set; }
        public int? Value { get; set; }
        /// <summary>
        /// The repository's critical-reading queries combine Critical with Seen.
        /// </summary>
        public bool Critical { get; set; }
        /// <summary>
        /// Set once the user has seen a critical reading; null or false counts as unseen.
        /// </summary>
        public bool? Seen { get; set; }
        

        /// <summary>
        /// This class carries the same table attribute as the record, so the ORM sees it as a
        /// BatteryReading row. Its setters are empty, so rows read back into a wrapper would lose
        /// every value. The wrapper is therefore only good for writing.
        /// </summary>
        [Table("BatteryReading")]
        public class WriteWrapper {
            /// <summary>
            /// Content must be set before any column property is read, or the getters throw a
            /// NullReferenceException.
            /// </summary>
            public BatteryReadingRecord Content;
            public string Id {
                get { return Content.Id; }
                set {}
            }
            public string BatteryId {
                get { return Content.BatteryId; }
                set {}
            }
            public DateTime TakenAt {
                get { return Content.TakenAt; }
                set {}
            }
            public string ReadingType {
                get { return Content.ReadingType; }
                set {}
            }
            public int? Value {
                get { return Content.Value; }
                set {}
            }
            public bool Critical {
                get { return Content.Critical; }
                set {}
            }
            public bool? Seen {
                get { return Content.Seen; }
                set {}
            }
        }
    }
}
