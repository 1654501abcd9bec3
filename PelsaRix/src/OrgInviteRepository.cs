/*
 * Looks up and creates organization invites. Lookup by email takes the first match, and creation
 * inserts a new unaccepted invite with a fresh Guid.
 */
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class OrgInviteRepository : OrgModelRepository<Invite>
    {
        public OrgInviteRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            InviteRepository inviteRepo
        ) : base(orgHandles, logger, inviteRepo) { }

        public async Task<Invite> FindByEmail(string email)
        {
            // The doubled braces in the interpolated string produce a literal {0}, which
            // AsyncDb.Query fills with email; with several matches, only the first is returned.
            var q = $"SELECT * FROM Invite WHERE Email = {{0}}";
            return (await AsyncDb.Query<Invite>(q, email)).FirstOrDefault();
        }

        public async Task<Invite> Create(string email)
        {
            var @record = new Invite()
            {
                Id = System.Guid.NewGuid().ToString(),
                Email = email,
                Accepted = false,
            };

            // The record is returned after the await whatever the insert reports; a failure
            // surfaces only as an exception.
            await AsyncDb.InsertOrReplace(@record);
            return @record;
        }
    }
}
