/*
 * Struct of four lists splitting maintenance events and their data into new and existing; a
 * default instance holds four nulls.
 */
using System.Collections.Generic;

namespace PelsaRix {
	public struct FinishMaintenanceResults {
		public List<MaintenanceEvent> NewMaintenanceEvents;
		public List<MaintenanceEvent> ExistingMaintenanceEvents;
		public List<MaintenanceEventData> NewMaintenanceEventData;
		public List<MaintenanceEventData> ExistingMaintenanceEventData;
	}
}
