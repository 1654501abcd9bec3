/*
 * Organization-scoped repository for BatteryException records, built on the generic base and
 * BatteryExceptionRepository.
 */
namespace PelsaRix
{
    public class OrgBatteryExceptionRepository : OrgModelRepository<BatteryException>
    {
        public OrgBatteryExceptionRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            BatteryExceptionRepository batteryExceptionRepo
        ) : base(orgHandles, logger, batteryExceptionRepo) { }
    }
}
