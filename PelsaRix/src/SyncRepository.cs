/*
 * Defines the SQLite row for a queued sync action, plus a subclass that reads and writes the
 * failure message as JSON. SyncRepository lists every row of that table. Its queue methods forward
 * to the current organization's model repository after casting it to OrgSyncRepository, and the
 * single-model forms wrap their argument in a one-element list. Each method returns the count
 * produced by the matching OrgSyncRepository call.
 */
using Newtonsoft.Json.Linq;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// Maps to the table "Sync" with Id as the primary key. RecordType, RecordId and Action are
    /// indexed for lookups, while the other columns are not.
    /// </summary>
    [SQLite.Table("Sync")]
    public class SyncRecord : IRecordType
    {
        [SQLite.PrimaryKey]
        public string Id { get; set; }

        [SQLite.Indexed]
        public string RecordType { get; set; }

        [SQLite.Indexed]
        public string RecordId { get; set; }

        [SQLite.Indexed]
        public string Action { get; set; }

        public bool Failed { get; set; }
        public String FailureMessageString { get; set; }
        public string DependentRecordId { get; set; }
    }

    public class Sync : SyncRecord
    {
        /// <summary>
        /// The JSON view is marked Ignore so that SQLite does not map it. It is stored only through
        /// FailureMessageString.
        /// </summary>
        [SQLite.Ignore]
        public JToken FailureMessage {
            get
            {
                // A null column reads back as null. Any other value is parsed again on every read,
                // so text that is not valid JSON makes JToken.Parse throw here.
                if (FailureMessageString == null)
                {
                    return null;
                }
                else
                {
                    return JToken.Parse(FailureMessageString);
                }
            }
            set
            {
                // Serialized with Formatting.None, so a value such as { "error": "x" } is stored
                // as {"error":"x"} with no whitespace.
                FailureMessageString = value.ToString(Newtonsoft.Json.Formatting.None);
            }
        }
    }

    public class SyncRepository : ModelRepository<Sync>
    {
        /// <summary>
        /// Used only by CurrentUserModelRepository below.
        /// </summary>
        UserHandlesRepository userHandlesRepo { get; }

        public SyncRepository(ILogPrinter printer, AppStateHolder appStateHolder, Container container, OrganizationHandlesRepository orgHandles, UserHandlesRepository userHandlesRepo) : base(printer, appStateHolder, orgHandles, container)
        {
            this.userHandlesRepo = userHandlesRepo;
        }

        /// <summary>
        /// Exposes the sync repository of the current user handle, as opposed to the organization
        /// one that the queue methods use.
        /// </summary>
        protected OrgModelRepository<Sync> CurrentUserModelRepository => userHandlesRepo.CurrentSyncRepository;

        /// <summary>
        /// Selects every row with no filter on type, record or action.
        /// </summary>
        public override string FindAllQuery => "SELECT * from Sync";

        /// <summary>
        /// The cast throws InvalidCastException if the current organization repository is not an
        /// OrgSyncRepository. The same holds for every queue method below.
        /// </summary>
        public async Task<int> QueueSaveOrgModels<T>(IEnumerable<T> models) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueSaveModels(models);
        }

        public async Task<int> QueueUpdatedOrgModels<T>(IEnumerable<T> models) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueUpdatedModels(models);
        }

        public async Task<int> QueueNewOrgModels<T>(IEnumerable<T> models) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueNewModels(models);
        }

        /// <summary>
        /// Delete takes ids instead of models, so T must be given explicitly to tell the queue
        /// which record type the ids belong to.
        /// </summary>
        public async Task<int> QueueDeleteOrgModels<T>(IEnumerable<string> ids) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueDeleteModels<T>(ids);
        }

        /// <summary>
        /// Each single-model overload wraps its argument in a one-element list and reuses the batch
        /// call of the same name, so the single and batch forms share one path.
        /// </summary>
        public async Task<int> QueueSaveOrgModel<T>(T model) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueSaveModels(new List<T> { model });
        }

        public async Task<int> QueueUpdatedOrgModel<T>(T model) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueUpdatedModels(new List<T> { model });
        }

        public async Task<int> QueueNewOrgModel<T>(T model) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueNewModels(new List<T> { model });
        }

        public async Task<int> QueueDeleteOrgModel<T>(string id) where T : IRecordType, new()
        {
            return await ((OrgSyncRepository)CurrentOrgModelRepository).QueueDeleteModels<T>(new List<string> { id });
        }
    }
}
