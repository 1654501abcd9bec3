/*
 * Organization-scoped repository for Charger records, backed by the ChargerRepository passed in.
 */
namespace PelsaRix
{
    public class OrgChargerRepository : OrgModelRepository<Charger>
    {
        public OrgChargerRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            ChargerRepository chargerRepo
        ) : base(orgHandles, logger, chargerRepo) { }
    }
}
