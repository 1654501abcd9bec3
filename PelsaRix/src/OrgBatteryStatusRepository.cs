/*
 * Organization-scoped repository for BatteryStatus records, backed by the BatteryStatusRepository
 * passed in.
 */
namespace PelsaRix
{
    public class OrgBatteryStatusRepository : OrgModelRepository<BatteryStatus>
    {
        public OrgBatteryStatusRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            BatteryStatusRepository batteryStatusRepo
        ) : base(orgHandles, logger, batteryStatusRepo) { }
    }
}
