/*
 * Organization repository for Tag records, adding nothing to the base class beyond its
 * constructor.
 */
namespace PelsaRix
{
    public class OrgTagRepository : OrgModelRepository<Tag>
    {
        public OrgTagRepository(OrganizationHandlesRepository orgHandles, ILogPrinter logger,
                                                TagRepository tagRepo) :
            base(orgHandles, logger, tagRepo)
        {
        }
    }
}
