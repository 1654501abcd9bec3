/*
 * Manages organizations, taking its sync repository from the user handles and replacing SyncTable
 * with a full reconciliation. The token's children are treated as the complete server list: each
 * one is inserted or replaced while keeping the local Notify value, and every local organization
 * missing from the list is deleted, all in one transaction. Create fills in defaults, saves the
 * organization locally, then queues it for sync.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;

namespace PelsaRix
{
	[UserRepository]
	public class UserOrganizationRepository: OrgModelRepository<Organization>
  {
		private UserHandlesRepository userHandles { get; }

		public UserOrganizationRepository(
			OrganizationHandlesRepository orgHandles,
			UserHandlesRepository userHandles,
			ILogPrinter logger,
			OrganizationRepository orgRepo)
			: base(orgHandles, logger, orgRepo)
		{
			this.userHandles = userHandles;
		}

		public override OrgSyncRepository SyncRepository => userHandles.CurrentSyncRepository;
    
		public override async Task<bool> SyncTable
		(
			JToken token )
		{
			var start = DateTime.UtcNow;
			var localStart = DateTime.Now;

			var db = await AsyncDb.TryGetDb();
			if (db == null || token == null)
				return false;

			var currentOrgs = await FindAll();
			var serverOrgs = token.Children().Select(c => c.ToObject<Organization>(JsonSerializer));
			// These are the local Ids that are not in the server list; for example, local a,b,c
			// against server b,c,d deletes a and upserts b,c,d.
			var deletedOrgIds = currentOrgs.Select(o => o.Id).Except(serverOrgs.Select(o => o.Id));

			try
			{
				await Task.Run(async () => {
					await db.RunInTransactionAsync((_conn) =>
					{
						object wrappedRecord = null;

						foreach (Organization rec in serverOrgs)
						{
							var current = currentOrgs.FirstOrDefault(o => o.Id == rec.Id);
							if (current != null)
							{
								// Notify is kept from the stored row, so the server copy does not
								// overwrite it.
								rec.Notify = current.Notify;
							}

							wrappedRecord = ModelRepository.WrapRecordForWriting(rec, wrappedRecord);
							_conn.InsertOrReplace(wrappedRecord);
						}

						foreach (var id in deletedOrgIds)
						{
							_conn.Delete<Organization>(id);
						}
					});

					ModelRepository.DidUpsertModels(serverOrgs.Select(o => o.Id), Id);
					ModelRepository.DidDeleteModels(deletedOrgIds, Id);

					var elapsedMs = (DateTime.Now - localStart).TotalMilliseconds;

				});
				return true;
			}
			catch(Exception ex)
			{
				// Write failures are logged and then rethrown to the caller.
				Logger.Print("Failed to insert: {0}", ex.Message);
				throw;
			}
		}

		public async Task<Organization> Create(Organization orgToCreate)
		{
			IHandles handles = null;

			// Id defaults to a new GUID, JoinedAt is set to the current UTC time, and a null
			// Notify becomes true.
			orgToCreate.Id = orgToCreate.Id ?? Guid.NewGuid().ToString();
			orgToCreate.JoinedAt = DateTime.UtcNow;
			orgToCreate.Notify = orgToCreate.Notify ?? true;

			OrganizationHandlesRepository.TryFindForId(orgToCreate.Id, out handles);

			// The organization is saved locally before it is queued, so the queued model already
			// carries its final Id.
			await InsertOrReplace(orgToCreate);
			await SyncRepository.QueueNewModels(new[] { orgToCreate });

			return orgToCreate;
		}
  }
}
