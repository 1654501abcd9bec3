/*
 * Records pending server changes as Sync rows, each naming a record id, its table name and an
 * action of Create, Update or Delete. Saving a batch first queries which ids already exist
 * locally, then queues Create for the rest and Update for those found. The single-model methods
 * wrap their argument in a one-element array and reuse the batch versions, and FindAllSync reads
 * back every queued row for one table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

using Newtonsoft.Json.Linq;
using SQLite;

namespace PelsaRix
{
    public class OrgSyncRepository : OrgModelRepository<Sync>
    {
        public OrgSyncRepository(OrganizationHandlesRepository orgHandles, ILogPrinter logger,
                                                   SyncRepository syncRepo) :
            base(orgHandles, logger, syncRepo)
        {
        }

        ///<summary>Return # of sucessfull enqueues</summary>
        public async Task<int> QueueSaveModels<T>(JToken values) where T : IRecordType, new ()
        {
            // Children that fail to deserialize come back as default(T) and are dropped here, so
            // the count covers only the models that parsed.
            var models = values.Select((c) => DeserializeModelAttrs<T>(c)).Where((v) => !Equals(v, default(T))).ToList();
            return await QueueSaveModels<T>(models);
        }

        public async Task<int> QueueDeleteModels<T>(IEnumerable<String> ids) where T : IRecordType, new ()
        {
            var tn = AsyncDb.GetTableName<T>();
            // Each id becomes one Delete entry, written in a single InsertOrReplaceAll call.
            var syncs = ids.Select(id => new Sync
            {
                RecordId = id,
                RecordType = tn,
                Action = "Delete"
            });
            return await InsertOrReplaceAll(syncs);
        }

        public async Task<int> QueueDeleteDependentModel<T>(String id, String dependentId) where T : IRecordType, new ()
        {
            var tn = AsyncDb.GetTableName<T>();
            // Same as a plain delete, but also records DependentRecordId alongside the deleted
            // record id.
            var sync = new Sync
            {
                RecordId = id,
                RecordType = tn,
                Action = "Delete",
                DependentRecordId = dependentId
            };
            return await InsertOrReplace(sync);
        }

        ///<summary>Returns # of sync created</summary>
        public async Task<int> QueueSaveModels<T>(IEnumerable<T> models) where T : IRecordType, new ()
        {
            var tn = AsyncDb.GetTableName<T>();
            // The doubled braces leave {0} for AsyncDb, which receives the list of model ids for
            // the IN clause.
            var existingModels = await AsyncDb.Query<T>($@"SELECT * FROM {tn} WHERE Id IN {{0}}", models.Select((m) => m.Id));
            // Example: for ids a, b and c where only b exists locally, a and c are queued as
            // Create and b as Update, and the two counts are summed.
            var newModels = models.Where((m) => !existingModels.Select((e) => e.Id).Contains(((m.Id))));
            var createdCount = await QueueNewModels<T>(newModels);
            // The Update entries are built from the rows read back from the table, and only each
            // row's Id is used.
            var updatedCount = await QueueUpdatedModels<T>(existingModels);
            return createdCount + updatedCount;
        }

        public async Task<int> QueueUpdatedModels<T>(IEnumerable<T> models) where T : IRecordType, new ()
        {
            var tn = AsyncDb.GetTableName<T>();
            var syncs = models.Select(m => new Sync
                                                {
                                                    RecordId = m.Id,
                                                    RecordType = tn,
                                                    Action = "Update"
                                                });
            return await InsertOrReplaceAll(syncs);
        }

        public async Task<int> QueueNewModels<T>(IEnumerable<T> models) where T : IRecordType, new ()
        {
            var tn = AsyncDb.GetTableName<T>();
            var syncs = models.Select(m => new Sync
                                                {
                                                    RecordId = m.Id,
                                                    RecordType = tn,
                                                    Action = "Create"
                                                });
            return await InsertOrReplaceAll(syncs);
        }

        public async Task<int> QueueSaveModel<T>(T model) where T : IRecordType, new ()
        {
            return await QueueSaveModels<T>(new T[] { model });
        }

        public async Task<int> QueueUpdatedModel<T>(T model) where T : IRecordType, new ()
        {
            return await QueueUpdatedModels<T>(new T[] { model });
        }

        public async Task<int> QueueNewModel<T>(T model) where T : IRecordType, new ()
        {
            return await QueueNewModels<T>(new T[] { model });
        }

        public async Task<IEnumerable<Sync>> FindAllSync<T>() where T : IRecordType, new()
        {
            var tn = AsyncDb.GetTableName<T>();
            return await AsyncDb.Query<Sync>(@"SELECT * FROM Sync WHERE RecordType = {0}", tn);
        }
        private T DeserializeModelAttrs<T>(JToken c) where T : IRecordType, new()
        {
            try
            {
                // The repository's JsonSerializer settings apply, so conversion matches what the
                // other reads use.
                return c.ToObject<T>(JsonSerializer);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("ERROR: Failed to deserialize {0}: {1}. Error: {2}", AsyncDb.GetTableName<T>(), c.ToString(), e.Message);
                // Failure is logged to the console and reported as default(T) rather than thrown,
                // letting a batch continue past bad entries.
                return default(T);
            }
        }
    }
}
