/*
 * Synchronises data at the user level. Sync pushes dirty records and fetches the Membership data.
 * It then hands that data to UpdateTables, which copies the matching membership fields onto each
 * organization before syncing the organizations table. The database is analysed after the write.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    public class UserSyncEngine : SyncWorker
    {
        private UserModelRepositories UserModelRepositories { get; set; }

        /// <summary>
        /// The two record types listed for the base SyncWorker.
        /// </summary>
        public override IEnumerable<SyncInfo> ModelQueueOrdering { get; } = new List<SyncInfo>()
        {
            new SyncInfo() { RecordType = "Organization" },
            new SyncInfo() { RecordType = "Membership" },
        };

        public UserSyncEngine(string userToken, IUserApi api, IAsyncDb db, ModelRepositories userModelRepos, OrgSyncRepository syncRepository, ILogPrinter logger, AppStateHolder appStateHolder, SyncEngine syncEngine) :
            base(userToken, api, db, logger, userModelRepos, syncRepository, syncEngine, appStateHolder)
        {
            // Throws InvalidCastException unless the repositories passed in are
            // UserModelRepositories.
            UserModelRepositories = (UserModelRepositories)userModelRepos;
        }

        public override async Task<bool> UpdateTables(JObject data)
        {
            if (data == null)
            {
                Logger.Print("data is null!");
                return false;
            }

            var start = System.DateTime.Now;

            // Wait for the batch transaction to complete
            List<Task> repoTasks = new List<Task>();

            // Handle Organizations and OrganizationMemberships
            var organizationsData = data["organizations"];
            if (organizationsData != null)
            {
                foreach (var org in organizationsData)
                {
                    var memberships = data["organization_memberships"];
                    // Matched by comparing organization_id with the org id as strings. First
                    // throws InvalidOperationException when an organization has no membership,
                    // which ends the update. For example, org 3 with membership {organization_id:
                    // 3, id: 11} gets membership_id 11.
                    var membership = memberships.First(om => om["organization_id"].ToString() == org["id"].ToString());
                    org["joined_at"] = membership["created_at"];
                    org["membership_id"] = membership["id"];
                    org["ownership"] = membership["ownership"];
                }
                data["organizations"] = null;
                repoTasks.Add(UserModelRepositories.OrganizationRepository.SyncTable(organizationsData));
            }
            await Task.WhenAll(repoTasks);

            await AsyncDb.Execute("ANALYZE;");

            var end = System.DateTime.Now;
            return true;
        }

        public virtual async Task<bool> Sync()
        {
            await SyncDirtyRecords();

            JObject bulkData = await Api.Get("Membership");

            // A null response returns false without touching any table.
            if (bulkData == null)
            {
                return false;
            }

            return await UpdateTables(bulkData);
        }
    }
}
