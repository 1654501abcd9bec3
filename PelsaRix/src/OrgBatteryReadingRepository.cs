/*
 * Organization-scoped repository for BatteryReading records, backed by the
 * BatteryReadingRepository passed in.
 */
namespace PelsaRix
{
    public class OrgBatteryReadingRepository : OrgModelRepository<BatteryReading>
    {
        public OrgBatteryReadingRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            BatteryReadingRepository readingRepo
        ) : base(orgHandles, logger, readingRepo) { }
    }
}
