/*
 * Defines the ScheduledMaintenanceTask table row, plus a wrapper with the same columns that reads
 * every value from a ScheduledMaintenanceTask object.
 */
using System;
using SQLite;

namespace PelsaRix
{
    [Table("ScheduledMaintenanceTask")]
    public class ScheduledMaintenanceTaskRecord : IRecordType
    {
        /// <summary>
        /// A string primary key, so an insert-or-replace on this table overwrites the row with the
        /// same Id.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }
        public int? ServerId { get; set; }
        public string MaintenanceType { get; set; }
        public string Name { get; set; }
        public DateTime? StartDate { get; set; }
        public bool? Recurring { get; set; }
        public int? RecurrencePeriod { get; set; }
        public string RecurrenceUnits { get; set; }
        public bool? OverridePrevious { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Unlike the other optional settings, Adaptive is non-nullable and defaults to false.
        /// </summary>
        public bool Adaptive { get; set; }


        /// <summary>
        /// Maps to the same table as the record, so inserting a wrapper writes a
        /// ScheduledMaintenanceTask row holding the wrapped object's values.
        /// </summary>
        [Table("ScheduledMaintenanceTask")]
        public class WriteWrapper
        {
            public ScheduledMaintenanceTask Content;

            /// <summary>
            /// Setters discard their value; each column is read from Content when the row is
            /// written.
            /// </summary>
            public string Id { get { return Content.Id; } set { } }
            public int? ServerId { get { return Content.ServerId; } set { } }
            public string MaintenanceType { get { return Content.MaintenanceType; } set { } }
            public string Name { get { return Content.Name; } set { } }
            public DateTime? StartDate { get { return Content.StartDate; } set { } }
            public bool? Recurring { get { return Content.Recurring; } set { } }
            public int? RecurrencePeriod { get { return Content.RecurrencePeriod; } set { } }
            public string RecurrenceUnits { get { return Content.RecurrenceUnits; } set { } }
            public bool? OverridePrevious { get { return Content.OverridePrevious; } set { } }
            public string Notes { get { return Content.Notes; } set { } }
            public bool Adaptive { get { return Content.Adaptive; } set { } }
        }
    }
}
