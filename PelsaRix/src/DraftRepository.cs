/*
 * Reads, writes and deletes Draft rows through the async database of whichever organization
 * OrganizationHandlesRepository reports as current. Drafts are keyed by equipment id plus
 * maintenance type, and the single-item lookup goes through the multi-id query. Saving a snapshot
 * raises OnEquipmentDrafted with the saved equipment id, and EquipmentDrafted exposes that event
 * as an observable. Values travel as separate arguments into {0}-style slots rather than being
 * written into the SQL text.
 */
using Newtonsoft.Json;
using SQLite;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using System;
using System.Linq;
using XLabs.Ioc;
using System.Reactive.Linq;

namespace PelsaRix
{
	[HasWebCallbacks]
	public class DraftRepository
	{
		public delegate void DraftHandler(IEnumerable<String> ids);

		public event DraftHandler OnEquipmentDrafted;
		protected  OrganizationHandlesRepository OrganizationHandlesRepository { get; private set; }

		public DraftRepository(OrganizationHandlesRepository orgHandles)
		{
			this.OrganizationHandlesRepository = orgHandles;
		}

		// This is used to access the asyncDb for the current organization
		public IAsyncDb AsyncDb
		{
			get {
				// Yields null when FindCurrent returns null; only DeleteAll checks for that case.
				return OrganizationHandlesRepository.FindCurrent()?.AsyncDb;
			}
		}

		public IObservable<IEnumerable<String>> EquipmentDrafted()
		{
	        // Each subscription attaches a handler to OnEquipmentDrafted and disposing it detaches
	        // it, so subscribers see only drafts saved while subscribed.
	        return Observable.FromEvent<DraftHandler, IEnumerable<String>>(h => OnEquipmentDrafted += h, h => OnEquipmentDrafted -= h);
		}

		[WebCallback]
		public async Task<Draft> FindByEquipmentIdAndMaintenanceType(string equipmentId, string maintenanceType) 
		{
			if (equipmentId == null || maintenanceType == null) {
				throw new ArgumentException("Can't pass null");
			}
			// Wraps the id in a one-element array so it fills the IN {0} slot; FirstOrDefault
			// gives null when no row matches.
			var drafts = await FindByEquipmentIdsAndMaintenanceType(new string[] {equipmentId}, maintenanceType);
			return drafts.FirstOrDefault();
		}

		[WebCallback]
		public async Task<IEnumerable<Draft>> FindByEquipmentIdsAndMaintenanceType(string[] equipmentIds, string maintenanceType) 
		{
			if (maintenanceType == null) {
				throw new ArgumentException("Can't pass null");
			}
			// equipmentIds is passed as one argument that becomes the whole IN list, and
			// maintenanceType fills {1}.
			return await AsyncDb.Query<Draft>("SELECT * from Draft WHERE EquipmentId IN {0} AND MaintenanceType = {1}", equipmentIds, maintenanceType);
		}

		public async Task<IEnumerable<Draft>> FindDraftsForType(string maintenanceType) 
		{
			if (maintenanceType == null) {
				throw new ArgumentException("Maintenance Type can't be null");
			}
			return await AsyncDb.Query<Draft>("SELECT * from Draft WHERE MaintenanceType = {0}", maintenanceType);
		}

		[WebCallback]
		public async Task<bool> SnapshotByEquipmentIdAndMaintenanceType(string equipmentId, string maintenanceType, string state, JToken json) 
		{
			if (equipmentId == null || maintenanceType == null || state == null) {
				throw new ArgumentException("Can't pass null");
			}
			// An existing draft keeps its original MaintenanceTime and State; the state argument
			// is used only for a new draft, and just the JSON is replaced.
			var draft = await FindByEquipmentIdAndMaintenanceType(equipmentId, maintenanceType);
			if (draft == null) {
				draft = new Draft();
				draft.MaintenanceType = maintenanceType;
				draft.MaintenanceTime = DateTime.UtcNow;
				draft.EquipmentId = equipmentId;
				draft.State = state;
			} 
			draft.DataJson = json;
			// Reached only when a loaded existing row has a null State, since a new draft takes
			// the already checked state argument.
			if (draft.State == null) {
				throw new ArgumentException("Draft state cannot be undefined");
			}
			await AsyncDb.InsertOrReplace(draft);
			// Raised after the write has completed, with a one-element list holding the saved id.
			OnEquipmentDrafted?.Invoke(new string[] {draft.EquipmentId});
			return true;
		}

		[WebCallback]
		public async Task<int> GetNumberOfDraftsForType(string maintenanceType) 
		{
			if (maintenanceType == null) {
				throw new ArgumentException("Maintenance Type can't be null");
			}
			// Only EquipmentId is selected because the rows are just counted.
			var results = await AsyncDb.Query<Draft>("SELECT EquipmentId from Draft WHERE MaintenanceType = {0}", maintenanceType);
			return results.Count();
		}

		[WebCallback]
		public async Task<bool> HasAnyDraftsForType(string maintenanceType) 
		{
			var count = await GetNumberOfDraftsForType(maintenanceType);
			return count > 0;
		}

		[WebCallback]
		public async Task<int> DeleteByIdAndMaintenanceType(string id, string maintenanceType) 
		{
			if (maintenanceType == null || id == null) {
				throw new ArgumentException("Can't pass null");
			}
			// Arguments go in slot order: maintenanceType fills {0} and id fills {1}.
			return await AsyncDb.Execute("DELETE FROM Draft WHERE MaintenanceType = {0} AND EquipmentId = {1}", maintenanceType, id);
		}

		[WebCallback]
		public async Task<int> DeleteAll() 
		{
			// Reads the property once so the check and the call use the same handle; with no
			// current organization nothing is deleted and 0 is returned.
			var db = AsyncDb;
			if (db == null) {
				return 0;
			}
			return await db.Execute("DELETE FROM Draft");
		}

		[WebCallback]
		public async Task<int> DeleteByMaintenanceType(string maintenanceType) 
		{
			if (maintenanceType == null) {
				throw new ArgumentException("Can't pass null");
			}
			return await AsyncDb.Execute("DELETE FROM Draft Where MaintenanceType = {0}", maintenanceType);
		}
    }
}
