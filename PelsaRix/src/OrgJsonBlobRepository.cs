/*
 * Organization-scoped repository for JsonBlob records, backed by the JsonBlobRepository passed in.
 */
namespace PelsaRix
{
    public class OrgJsonBlobRepository : OrgModelRepository<JsonBlob>
    {
        public OrgJsonBlobRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            JsonBlobRepository jsonBlobRepo
        ) : base(orgHandles, logger, jsonBlobRepo) { }
    }
}
