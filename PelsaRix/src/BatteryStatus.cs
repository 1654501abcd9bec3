/*
 * Maps one battery reading to the SQLite table BatteryStatus, keyed by a string Id of at most 36
 * characters, with BatteryId indexed for lookups. WriteWrapper exposes the same columns under the
 * same table name by reading them through a wrapped record, and BatteryStatus adds nothing to the
 * record.
 */
using System;
using SQLite;

namespace PelsaRix
{
    [Table("BatteryStatus")]
    public class BatteryStatusRecord : IRecordType
    {
        [PrimaryKey, MaxLength(36)]
        public string Id { get; set; }

        public Int32 Voltage { get; set; }

        public Int32 TemperatureC { get; set; }

        public DateTime TakenAt { get; set; }

        [Indexed]
        public string BatteryId { get; set; }

        public Int32 FluidLevel { get; set; }

        public DateTime LastSyncTime { get; set; }

        // Needed for inserting into SQLite with the correct table name
        [Table("BatteryStatus")]
        public class WriteWrapper
        {
            /// <summary>
            /// Every getter dereferences Content, so it must be set before the wrapper is inserted.
            /// The empty setters discard anything SQLite writes back into the wrapper, so the
            /// wrapped record is never changed through it.
            /// </summary>
            public BatteryStatusRecord Content;
            public String Id { get { return Content.Id;} set { /* do nothing */ } }
            public Int32 Voltage { get { return Content.Voltage; } set { /* do nothing */ } }
            public Int32 TemperatureC { get { return Content.TemperatureC; } set { /* do nothing */ } }
            public Int32 FluidLevel { get { return Content.FluidLevel; } set { /* do nothing */ } }
            public DateTime TakenAt { get { return Content.TakenAt; } set { /* do nothing */ } }
            public string BatteryId { get { return Content.BatteryId; } set { /* do nothing */ } }
            public DateTime LastSyncTime { get { return Content.LastSyncTime; } set { /* do nothing */ } }
        }
    }

    public class BatteryStatus : BatteryStatusRecord
    {

    }
}
