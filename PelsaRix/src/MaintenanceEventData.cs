namespace PelsaRix
{
    /// <summary>
    /// Model type for MaintenanceEventData rows; its class name is also the table name, so it is
    /// written without a wrapper.
    /// </summary>
    public class MaintenanceEventData : MaintenanceEventDataRecord
    {
        public MaintenanceEventData() { }
    }
}
