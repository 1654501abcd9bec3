/*
 * Creates and finds data records attached to maintenance events. New builds an unsaved record
 * linked to an event. The finder returns data belonging to in-progress events of one maintenance
 * type on one piece of equipment.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class OrgMaintenanceEventDataRepository : OrgModelRepository<MaintenanceEventData>
    {
        public OrgMaintenanceEventDataRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            MaintenanceEventDataRepository maintenanceEventDataRepo
            ) : base(orgHandles, logger, maintenanceEventDataRepo) { }

        /// <summary>
        /// Only builds the object with a fresh Guid and the event's id and type; the caller must
        /// still save it.
        /// </summary>
        public MaintenanceEventData New(MaintenanceEventRecord ev, string jsonData)
        {
            return new MaintenanceEventData()
            {
                Id = Guid.NewGuid().ToString(),
                MaintenanceEventId = ev.Id,
                MaintenanceType = ev.MaintenanceType,
                DataJsonString = jsonData
            };
        }

        public async Task<IEnumerable<MaintenanceEventData>> FindExistingDataByEquipmentIdAndMaintenanceType(string equipmentId, string maintenanceType)
        {
            // The join keeps only data whose event is in_progress. Placeholders follow the
            // argument order after the SQL, so {0} is maintenanceType and {1} is equipmentId, the
            // reverse of the method's parameter order.
            var data = await AsyncDb.Query<MaintenanceEventData>(@"
        SELECT
          med.*
        FROM MaintenanceEventData med
        INNER JOIN MaintenanceEvent me
          ON me.Id = med.MaintenanceEventId
          AND me.MaintenanceType = {0}
          AND me.EquipmentId = {1}
          AND me.State = 'in_progress'
      ", maintenanceType, equipmentId);

            return data;
        }
    }
}
