/*
 * Repository for users in one organization. Its server sync treats the token as the full user
 * list: every user in it is upserted, and local users missing from it are deleted in the same
 * transaction. After the transaction it tells ModelRepository which ids changed. The preference
 * setters change the given User, queue an Update sync for it, and then write it locally.
 */
using System;
using System.Threading.Tasks;
using System.Linq;

using Newtonsoft.Json.Linq;
using SQLite;

using ModernHttpClient;
using Newtonsoft.Json;

using XLabs.Serialization;

namespace PelsaRix
{
    public class OrgUserRepository : OrgModelRepository<User>
    {
        public OrgUserRepository(OrganizationHandlesRepository orgHandles, ILogPrinter logger,
                                                UserRepository userRepo) :
            base(orgHandles, logger, userRepo)
        {
        }

        public async Task<User> FindByEmail(string email)
        {
            string query = @"SELECT * FROM User WHERE Email = {0}";
            // Matches the email exactly and returns null when no user has it.
            return (await AsyncDb.Query<User>(query, email)).FirstOrDefault();
        }

        public override async Task<bool> SyncTable(JToken token)
        {
            var start = DateTime.UtcNow;
            var t1 = DateTime.Now;
            var db = await AsyncDb.TryGetDb();
            if (db == null || token == null)
            {
                // A missing database or a null token ends the sync with false, and nothing is
                // written.
                return false;
            }

            var existingUsers = await FindAll();

            var serverUsers = from c in token.Children()
                              select c.ToObject<User>(JsonSerializer);

            var deletedUserIds = from o in existingUsers
                                 select o.Id;
            // Example: locally u1, u2, u3 and from the server u2, u4. Here u1 and u3 are deleted,
            // and u2 and u4 are upserted.
            deletedUserIds = deletedUserIds.Except(from o in serverUsers select o.Id);

            try
            {
                await Task.Run(async () =>
                {
                    // Upserts and deletes commit together, so a failure leaves the table as it was
                    // before the sync.
                    await db.RunInTransactionAsync((SQLiteConnection conn) =>
                    {
                        object wrapper = null;
                        foreach (var o in serverUsers)
                        {
                            // The previous wrapper is passed back in, so WrapRecordForWriting can
                            // reuse it for each user.
                            wrapper = ModelRepository.WrapRecordForWriting(o, wrapper);
                            conn.InsertOrReplace(wrapper);
                        }
                        foreach (var o in deletedUserIds)
                        {
                            conn.Delete<User>(o);
                        }
                    });
                    // These notices run only after the transaction has completed without throwing.
                    ModelRepository.DidUpsertModels((from o in serverUsers select o.Id), Id);
                    ModelRepository.DidDeleteModels(deletedUserIds, Id);
                    var t2 = DateTime.Now;
                    var deltaMs = (t2-t1).TotalMilliseconds;
                });
            }
            catch (Exception e)
            {
                Logger.Print("Failed to insert: {0}", e.Message);
                // The error is logged and then rethrown, so callers still see the failure.
                throw;
            }
            return true;
        }

        // METHOD TO UPDATE CURRENT USER TEMPERATURE PREFERENCE
        public async Task<int> SetPreferredTemperatureUnit(User user, string preferredTemperatureUnit)
        {
            // The User passed in is changed directly. The Update sync is queued before the local
            // row is written, and the count from that write is returned.
            user.PreferredTemperatureUnit = preferredTemperatureUnit;
            await SyncRepository.QueueUpdatedModel<User>(user);
            return await InsertOrReplace(user);
        }

        // METHOD TO UPDATE CURRENT USER AUTOMATIC RAPTOR SYNCING PREFERENCE
        public async Task<int> SetAutomaticRaptorSyncingPreference(User user, bool prefersAutomaticRaptorSyncing)
        {
            user.PrefersAutomaticRaptorSyncing = prefersAutomaticRaptorSyncing;
            await SyncRepository.QueueUpdatedModel<User>(user);
            return await InsertOrReplace(user);
        }
    }
}
