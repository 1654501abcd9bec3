using SQLite;

namespace PelsaRix
{
    /// <summary>
    /// Extra data recorded with a maintenance event, such as the old and new versions of a
    /// firmware update. DataJsonString holds that data as a JSON text.
    /// </summary>
    [Table("MaintenanceEventData")]
    public class MaintenanceEventDataRecord : IRecordType
    {
        [PrimaryKey, MaxLength(36)]
        public string Id { get; set; }
        [Indexed, MaxLength(36)]
        public string MaintenanceEventId { get; set; }
        public string MaintenanceType { get; set; }
        public string DataJsonString { get; set; }
    }
}
