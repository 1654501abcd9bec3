/*
 * Organization-scoped repository for Battery records, with all behaviour inherited from the base.
 */
namespace PelsaRix
{
    public class OrgBatteryRepository : OrgModelRepository<Battery>
    {
        public OrgBatteryRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            BatteryRepository batteryRepo
        ) : base(orgHandles, logger, batteryRepo) { }
    }
}
