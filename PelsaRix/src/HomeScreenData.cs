using System;
using Newtonsoft.Json;
using SQLite;

namespace PelsaRix
{
    ///<summary>class returned by a query against any models needed for the new home screen.</summary>
    public class HomeScreenData
    {
        ///<summary>Total number of active equipment in organization</summary>
        public Int32 FleetSize { get; set; }

        ///<summary>Number of ScheduledMaintenanceTasks for enabled despatches or equipment in this org
        ///that are over the sixty_day_due_date </summary>
        public Int32 OverdueTaskCount { get; set; }

        ///<summary>Nuber of distinct batteries/chargers that have overdue tasks</summary>
        public Int32 OverdueEquipmentCount { get; set; }

        ///<summary>The number of MaintenanceEvents in state complete with exceptions</summary>
        public Int32 ExceptionCount { get; set; }
    }
}
