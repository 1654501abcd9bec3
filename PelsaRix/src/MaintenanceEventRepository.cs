namespace PelsaRix
{
    /// <summary>
    /// Maintenance events of the current organization. Rows are read with the ResourceType of
    /// their equipment, so BatteryId, ChargerId and BatteryTrackerId resolve, and written through
    /// MaintenanceEventRecord.WriteWrapper, which stores only the table's columns.
    /// </summary>
    [HasWebCallbacks]
    public class MaintenanceEventRepository : ModelRepository<MaintenanceEvent>
    {
        public MaintenanceEventRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles)
            : base(printer, appStateHolder, orgHandles, container) {}

        /// <summary>
        /// ResourceType is null when no Equipment row matches the event.
        /// </summary>
        public override string FindAllQuery => @"
          SELECT me.*,
            (SELECT e.ResourceType FROM Equipment e WHERE e.Id = me.EquipmentId) AS ResourceType
          FROM MaintenanceEvent me";

        public override object WrapRecordForWriting(MaintenanceEvent o, object lastWrapper)
        {
            if (lastWrapper == null)
            {
                return new MaintenanceEventRecord.WriteWrapper { Content = o };
            }

            var wrapper = (MaintenanceEventRecord.WriteWrapper)lastWrapper;
            wrapper.Content = o;
            return wrapper;
        }
    }
}
