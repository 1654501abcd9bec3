/*
 * Gathers the counts shown on the home screen for the current organization. Fleet size is the
 * number of battery rows plus charger rows, and the overdue task and equipment counts come from
 * the maintenance task repository. The exception count comes from the injected exception
 * repository. The queries run one after another.
 */
using System;
using System.Threading.Tasks;
using System.Reactive.Linq;
using SQLite;

namespace PelsaRix
{
    [HasWebCallbacks]
    public class HomeService
    {
        OrganizationHandlesRepository orgHandlesRepo { get; }
        BatteryExceptionRepository exceptionRepo {get;}
        
        /// <summary>
        /// Resolved on each access and not checked for null, so a current organization handle is
        /// required.
        /// </summary>
        protected IAsyncDb AsyncDb => orgHandlesRepo.FindCurrent().AsyncDb;

        public HomeService(
            OrganizationHandlesRepository orgHandlesRepo,
            BatteryExceptionRepository exceptionRepo
        ) {
            this.orgHandlesRepo = orgHandlesRepo;
            this.exceptionRepo = exceptionRepo;
        }

        [WebCallback]
        public async Task<HomeScreenData> CollectStats()
        {
            // ModelRepositories must be an OrgModelRepositories, otherwise the cast throws
            // InvalidCastException.
            var taskRepo = ((OrgModelRepositories)orgHandlesRepo.FindCurrent().ModelRepositories).MaintenanceTaskRepository;
            var battSize = await AsyncDb.CountTable<Battery>();
            var chargerSize = await AsyncDb.CountTable<Charger>();
            var fleetSize = battSize + chargerSize;
            var overdueTaskCount = await taskRepo.GetOverdueTaskCount();
            var overdueEquipmentCount = await taskRepo.GetOverdueEquipmentCount();
            var exceptionCount = await exceptionRepo.GetVisibleCount();

            return new HomeScreenData()
            {
                FleetSize = fleetSize,
                OverdueTaskCount = overdueTaskCount,
                OverdueEquipmentCount = overdueEquipmentCount,
                ExceptionCount = exceptionCount
            };
        }
    }
}
