/*
 * Repository for maintenance event data. It lists every row of its table and adds one web callback
 * that forwards to the current organization's repository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class MaintenanceEventDataRepository : ModelRepository<MaintenanceEventData>
  {
    public MaintenanceEventDataRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles)
      : base(printer, appStateHolder, orgHandles, container) {}

    public override string FindAllQuery => "SELECT * FROM MaintenanceEventData";

    [WebCallback]
    public async Task<IEnumerable<MaintenanceEventData>> FindExistingDataByEquipmentIdAndMaintenanceType(
        string equipmentId,
        string maintenanceType
    )
    {
      // Casts the per-organization repository to its concrete type. If the current repository has
      // another type, the cast throws.
      return await ((OrgMaintenanceEventDataRepository)CurrentOrgModelRepository).FindExistingDataByEquipmentIdAndMaintenanceType(equipmentId, maintenanceType);
    }
  }
}
