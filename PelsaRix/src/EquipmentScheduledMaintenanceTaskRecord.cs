using SQLite;

namespace PelsaRix
{
    /// <summary>
    /// Join row linking one schedule to one piece of equipment. The table is created by raw SQL
    /// (SQLiteConnectionFactory) with the pair as its primary key, so no key is declared here.
    /// </summary>
    [Table("EquipmentScheduledMaintenanceTask")]
    public class EquipmentScheduledMaintenanceTaskRecord
    {
        [MaxLength(36)]
        public string EquipmentId { get; set; }
        [MaxLength(36)]
        public string ScheduledMaintenanceTaskId { get; set; }
    }
}
