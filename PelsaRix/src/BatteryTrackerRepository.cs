/*
 * Provides tracker records for the current organization. FindById calls the base repository. The
 * other lookups cast CurrentOrgModelRepository to OrgBatteryTrackerRepository and delegate to it,
 * so a different type there makes the as cast yield null and the call throw. FindAllQuery builds
 * SQL that lists every tracker by serial. The newest firmware version for the current organization
 * is added to each row as a constant column.
 */
using System;
using System.Threading.Tasks;
using SimpleInjector;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelsaRix
{
    public class BatteryTracker : BatteryTrackerRecord
    {
        public BatteryTracker() : base () { }

    }

    /// <summary>
    /// This repo contains information about trackers.
    /// </summary>
    [HasWebCallbacks]
    public class BatteryTrackerRepository : ModelRepository<BatteryTracker>
    {

        private BatteryTrackerFirmwareRepository firmwareRepo;
        private IPlatform platform { get; }

        public BatteryTrackerRepository(
            ILogPrinter logger,
            AppStateHolder appStateHolder,
            Container container,
            IPlatform platform,
            BatteryTrackerFirmwareRepository firmwareRepo,
            OrganizationHandlesRepository orgHandles
        ) : base(logger, appStateHolder, orgHandles, container)
        {
            this.firmwareRepo = firmwareRepo;
            this.platform = platform;
        }

        [WebCallback]
        public async Task<bool> HasInstalledTrackers()
        {
            Console.WriteLine("BatteryTrackerRepo.HasInstalledTrackers()");
            // Awaits the organization repository's answer and returns it unchanged.
            return await (CurrentOrgModelRepository as OrgBatteryTrackerRepository).HasInstalledTrackers();
        }

        [WebCallback]
        public async Task<IEnumerable<BatteryTracker>> FindInstalledTrackers()
        {
            return await (CurrentOrgModelRepository as OrgBatteryTrackerRepository).FindInstalledTrackers();
        }

        public async Task<IEnumerable<BatteryTracker>> FindAllBySerial(IEnumerable<string> trackerSerials)
        {
            return await (CurrentOrgModelRepository as OrgBatteryTrackerRepository).FindAllBySerial(trackerSerials, false);
        }

        [WebCallback]
        public override string FindAllQuery
        {
            get
            {
                var currentOrgId = OrganizationHandlesRepository.FindCurrent().Id;
                var latestFirmwareVersion = firmwareRepo.GetLatestFirmwareVersionForOrg(currentOrgId);
                // Each single quote is doubled so the version stays inside the quoted SQL literal
                // in the query below.
                var escapedFirmwareVersion = latestFirmwareVersion?.Replace("'", "''");
                return $"SELECT bm.*, '{escapedFirmwareVersion}' as LatestAvailableFirmwareVersion FROM BatteryTracker bm ORDER BY Serial";
            }
        }

        /// <summary>
        /// Declared with new, so it hides the base method rather than overriding it; it simply
        /// forwards to the base implementation.
        /// </summary>
        public new Task<BatteryTracker> FindById(string id)
        {
            return base.FindById(id);
        }

        public async Task<IEnumerable<BatteryTracker>> FindTrackersWithOldConfigurations(string latestConfigId)
        {
            return await (CurrentOrgModelRepository as OrgBatteryTrackerRepository).FindTrackersWithOldConfigurations(latestConfigId);
        }

    }
}
