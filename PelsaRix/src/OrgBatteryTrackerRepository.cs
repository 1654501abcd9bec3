using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// Identifies one tracker to sync and the battery it sits on.
    /// </summary>
    public class TrackerToSync
    {
        /// <summary>
        /// Tracker's id
        /// </summary>
        public string TrackerId { get; set; }
        /// <summary>
        /// Battery's id
        /// </summary>
        public string BatteryId { get; set; }
        public string TrackerSerial { get; set; }
    }

    /// <summary>
    /// A tracker together with how many connection attempts failed so far.
    /// </summary>
    public class FailedBatteryTracker
    {
        public BatteryTracker Tracker { get; set; }
        public int ConnectionAttempts { get; set; }
    }

    /// <summary>
    /// Tracker queries scoped to the organization's rows through FindAllQuery.
    /// </summary>
    public class OrgBatteryTrackerRepository : OrgModelRepository<BatteryTracker>
    {
        public OrgBatteryTrackerRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            BatteryTrackerRepository batteryMonRepo
        ) : base(orgHandles, logger, batteryMonRepo) { }

        /// <summary>
        /// Without allowNullBatteryId, trackers not installed on a battery are excluded.
        /// </summary>
        public Task<IEnumerable<BatteryTracker>> FindAllBySerial(IEnumerable<string> serials, bool allowNullBatteryId = false)
        {
            string nullClause = allowNullBatteryId ? "" : "AND BatteryId IS NOT NULL";
            // An empty serial list yields an empty IN list.
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") WHERE Serial IN {0} " + nullClause;
            return AsyncDb.Query<BatteryTracker>(q, serials);
        }

        /// <summary>
        /// Note: Since the "Serial" identifier is not necessarily unique
        /// (a tracker can be re-installed on many batteries), this only 
        /// returns the FIRST tracker found. Ideally, this would not be
        /// used for anything but tracker installations
        /// </summary>
        public async virtual Task<BatteryTracker> FindBySerial(string serial, bool allowNullBatteryId = false, bool overrideDeletes = false)
        {
            // Uninstalled trackers are skipped unless allowNullBatteryId or overrideDeletes is true:
            // an uninstalled tracker is the only deleted one kept locally (server deletions are removed).
            string nullClause = allowNullBatteryId || overrideDeletes ? "" : "AND BatteryId IS NOT NULL";
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") WHERE Serial = {0} " + nullClause;
            return (await AsyncDb.Query<BatteryTracker>(q, serial)).FirstOrDefault();
        }

        /// <summary>
        /// True when at least one tracker has a battery.
        /// </summary>
        public Task<bool> HasInstalledTrackers()
        {
            return FindInstalledTrackers()
                .ContinueWith(m => m.Result.Any());
        }

        public Task<IEnumerable<BatteryTracker>> FindInstalledTrackers()
        {
            // A tracker counts as installed when BatteryId is set.
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") WHERE BatteryId IS NOT NULL";
            return AsyncDb.Query<BatteryTracker>(q);
        }

        public Task<BatteryTracker> FindByBatteryId(string batteryId)
        {
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") WHERE BatteryId = {0}";
            // Returns null when no tracker is on the battery; with several, the first is taken.
            return AsyncDb.Query<BatteryTracker>(q, batteryId).ContinueWith(m => m.Result.FirstOrDefault());
        }

        public Task<IEnumerable<BatteryTracker>> FindTrackersWithOldConfigurations(string latestConfigId)
        {
            // Includes trackers never configured as well as those on another configuration.
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") WHERE BatteryId IS NOT NULL AND (BatteryTrackerConfigurationId is null or BatteryTrackerConfigurationId != {0})";
            return AsyncDb.Query<BatteryTracker>(q, latestConfigId);
        }
    }
}
