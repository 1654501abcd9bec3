/*
 * Synchronises one organization's data. Sync first pushes dirty records and syncs users. It then
 * fetches a bulk JSON snapshot, notes the newest firmware, writes each known group into its
 * repository, and stores the fetch start time as this org's last-updated time. UpdateTables
 * detaches each known key by setting it to null before handing the data to its repository.
 * Whatever remains as an array is stored as raw JsonBlob rows. All repository writes start
 * together and are awaited as one batch before the database is analysed.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    public class OrgSyncEngine : SyncWorker
    {
        private OrgModelRepositories OrgModelRepositories { get; }

        /// <summary>
        /// Record types listed for the base SyncWorker. Only BatteryReading carries the
        /// batch-create and delete-after-sync flags.
        /// </summary>
        public override IEnumerable<SyncInfo> ModelQueueOrdering { get; } = new SyncInfo[] {
            new SyncInfo() { RecordType = "User" },
            new SyncInfo() { RecordType = "Tag" },
            new SyncInfo() { RecordType = "Battery" },
            new SyncInfo() { RecordType = "Charger" },
            new SyncInfo() { RecordType = "ScheduledMaintenanceTask" },
            new SyncInfo() { RecordType = "MaintenanceEvent" },
            new SyncInfo() { RecordType = "MaintenanceEventData" },
            new SyncInfo() { RecordType = "MaintenanceTask" },
            new SyncInfo() { RecordType = "BatteryTrackerConfiguration" },
            new SyncInfo() { RecordType = "BatteryException" },
            new SyncInfo() { RecordType = "BatteryReading", AllowsBatchCreate = true, DeleteAfterSync = true },
            new SyncInfo() { RecordType = "BatteryTracker" },
            new SyncInfo() { RecordType = "BatteryStatus" },
            new SyncInfo() { RecordType = "Invite" },
        };

        public OrgSyncEngine(string orgId, IOrganizationApi api, IAsyncDb db, ModelRepositories orgModelRepos, OrgSyncRepository syncRepo, ILogPrinter logger, AppStateHolder appStateHolder, SyncEngine syncEngine) :
            base(orgId, api, db, logger, orgModelRepos, syncRepo, syncEngine, appStateHolder)
        {
            // Throws InvalidCastException unless the repositories passed in are
            // OrgModelRepositories.
            OrgModelRepositories = (OrgModelRepositories)orgModelRepos;
        }

        public override async Task<bool> UpdateTables(JObject data)
        {
            // With no data, nothing is written and the caller gets false.
            if (data == null)
            {
                Logger.Print("bulkData is null!");
                return false;
            }

            var start = System.DateTime.Now;

            // Wait for the batch transaction to complete
            List<Task> repoTasks = new List<Task>();

            // Handle batteries
            var batteriesData = data["batteries"];
            // Once set to null the value is no longer an array, so the blob step below skips this
            // key. The same holds for every key detached this way.
            data["batteries"] = null; // Remove it
            repoTasks.Add(OrgModelRepositories.BatteryRepository.SyncTable(batteriesData));

            // Handle chargers
            var chargersData = data["chargers"];
            data["chargers"] = null; // Remove it
            repoTasks.Add(OrgModelRepositories.ChargerRepository.SyncTable(chargersData));

            // Handle battery statuses
            var batteryStatusesData = data["battery_statuses"];
            data["battery_statuses"] = null; // Remove it
            repoTasks.Add(OrgModelRepositories.BatteryStatusRepository.SyncTable(batteryStatusesData));

            // Handle battery tracker configurations
            var btcData = data["battery_tracker_configurations"];
            data["battery_tracker_configurations"] = null; // Remove it
            repoTasks.Add(OrgModelRepositories.BatteryTrackerConfigurationRepository.SyncTable(btcData));

            // Handle battery trackers
            var batteryTrackersData = data["battery_trackers"];
            data["battery_trackers"] = null; // Remove it
            repoTasks.Add(OrgModelRepositories.BatteryTrackerRepository.SyncTable(batteryTrackersData));

            // Handle battery_exceptions
            var batteryExceptionsData = data["battery_exceptions"];
            data["battery_exceptions"] = null;
            repoTasks.Add(OrgModelRepositories.BatteryExceptionRepository.SyncTable(batteryExceptionsData));

            // Handle battery_readings
            var batteryReadingsData = data["battery_readings"];
            data["battery_readings"] = null;
            repoTasks.Add(OrgModelRepositories.BatteryReadingRepository.SyncTable(batteryReadingsData));

            // Handle maintenance event data
            var meData = data["maintenance_events"];
            data["maintenance_events"] = null;
            repoTasks.Add(OrgModelRepositories.MaintenanceEventRepository.SyncTable(meData));

            // Handle repair cables maintenance event data
            var repairCablesMaintenanceEventDataData = data["repair_cables_maintenance_event_data"];
            data["repair_cables_maintenance_event_data"] = null;
            repoTasks.Add(OrgModelRepositories.MaintenanceEventDataRepository.SyncTable(repairCablesMaintenanceEventDataData));

            // Repair-cable and battery-inspection data both go into the same
            // MaintenanceEventDataRepository.
            var batteryInspectionMaintenanceEventDataData = data["battery_inspection_maintenance_event_data"];
            data["battery_inspection_maintenance_event_data"] = null;
            repoTasks.Add(OrgModelRepositories.MaintenanceEventDataRepository.SyncTable(batteryInspectionMaintenanceEventDataData));

            // Handle maintenance task
            var mtData = data["maintenance_tasks"];
            data["maintenance_tasks"] = null;
            repoTasks.Add(OrgModelRepositories.MaintenanceTaskRepository.SyncTable(mtData));

            // Handle scheduled maintenance task
            var smtData = data["scheduled_maintenance_tasks"];
            data["scheduled_maintenance_tasks"] = null;
            repoTasks.Add(OrgModelRepositories.ScheduledMaintenanceTaskRepository.SyncTable(smtData));

            // Handle users
            var usersData = data["users"];
            var memberships = data["organization_memberships"];
            data["users"] = null;
            data["organization_memberships"] = null;
            // Users are synced only when the key is present. Memberships are matched by comparing
            // user_id and id as strings; for example, user 7 with a membership {user_id: 7, admin:
            // true} gets admin true.
            if (usersData != null)
            {
                foreach (var user in usersData)
                {
                    // A user without a membership (or without its admin flag) is no admin.
                    var membership = memberships?.FirstOrDefault(m => m["user_id"].ToString() == user["id"].ToString());
                    user["admin"] = membership?["admin"] ?? false;
                }
                repoTasks.Add(OrgModelRepositories.UserRepository.SyncTable(usersData));
            }

            // Handle tags
            var tagsData = data["tags"];
            data["tags"] = null; // Remove it
            repoTasks.Add(OrgModelRepositories.TagRepository.SyncTable(tagsData));

            // Every property still holding an array becomes one blob per element, keyed by org,
            // property and the element's id. For example, org 5, property
            // battery_exception_configurations and record 9 give
            // org:5:battery_exception_configurations:recs:9. Groups that are requested but not
            // detached above, such as update_firmware_maintenance_event_data, end up here. Each
            // element needs an id field.
            var jsonBlobs = data.Properties().Where(p => p.Value != null && p.Value.Type == JTokenType.Array).SelectMany(prop =>
            {
                return prop.Value.Children().Select(c => new JsonBlob()
                {
                    Id = $"org:{Id}:{prop.Name}:recs:{c["id"].Value<string>()}",
                    Json = JsonConvert.SerializeObject(c),
                });
            });
            repoTasks.Add(OrgModelRepositories.JsonBlobRepository.InsertOrReplaceAll(jsonBlobs));

            // Returns only after every repository write has finished; a failing write faults this
            // await.
            await Task.WhenAll(repoTasks);

            // Refreshes the database's query-planner statistics after the bulk writes.
            await AsyncDb.Execute("ANALYZE;");

            var end = System.DateTime.Now;
            return true;
        }


        /// <summary>
        /// Dirty records are pushed before anything is fetched. If an optional dictionary is given,
        /// it receives this org's newest firmware; TryAdd keeps any entry already there.
        /// </summary>
        public virtual async Task<bool> Sync(System.Collections.Concurrent.ConcurrentDictionary<string, string> firmwareVersion = null)
        {
            await SyncDirtyRecords();
            await SyncUsers();

            // Taken before the fetch, so records changed during the fetch fall after the stored
            // time and are picked up next time.
            var bulkFetchStartTime = System.DateTime.UtcNow;
            JObject bulkData = await FetchBulk();

            if (bulkData != null)
            {
                JToken newestFirmware = bulkData["latest_battery_tracker_firmware"];
                if (newestFirmware != null)
                {
                    AppStateHolder.newestAvailableFirmwareversion = newestFirmware.ToString();
                    firmwareVersion?.TryAdd(Id, newestFirmware.ToString());
                }

                var ret = await UpdateTables(bulkData);
                // The last-updated time is stored whenever bulk data arrived, whatever
                // UpdateTables returned.
                await AppStateHolder.UpdateState((currentState) =>
                {
                    currentState.LastUpdatedTimes = currentState.LastUpdatedTimes.SetItem(Id, bulkFetchStartTime);
                    return currentState;
                });
                return ret;
            }
            return false;
        }

        /// <summary>
        /// Called only after a successful bulk fetch, and clears every local exception row.
        /// </summary>
        async Task<bool> DeleteLocalExceptions()
        {
            await OrgModelRepositories.LocalExceptionRepository.DeleteAll();
            return true;
        }

        /// <summary>
        /// Membership data goes through the same UpdateTables, so users get their admin flag there
        /// and any other arrays become blobs. Null data returns false.
        /// </summary>
        public virtual async Task<bool> SyncUsers()
        {
            var data = await Api.GetWithParams("Membership", new { organization_id = Id });
            CheckAppOutOfDate(data);
            return await UpdateTables(data);
        }

        public async Task<string> GetFirmware()
        {
            return await Api.FetchFile("battery_tracker_firmware");
        }

        public async Task<JObject> FetchBulk()
        {
            var bulkRequestParams = await CreateBulkRequestParams();
            var resp = await Api.GetWithParams("Bulk", bulkRequestParams);
            CheckAppOutOfDate(resp);
            // Local exceptions are cleared only when the server actually answered.
            if (resp != null) { await DeleteLocalExceptions(); }
            return resp;
        }

        /// <summary>
        /// Before returning, records the current generally available firmware as this org's latest
        /// in app state. The stored timestamp is sent as updated_after, and the anonymous object
        /// becomes the request parameters of the Bulk call.
        /// </summary>
        public async Task<dynamic> CreateBulkRequestParams()
        {
            AppStateHolder.LatestLastUpdatedTimes.TryGetValue(Id, out var ts);
            var latestFirmware = AppStateHolder.LatestLatestGenerallyAvailableFirmwareVersion;
            await AppStateHolder.UpdateState((currentState) =>
            {
                currentState.LatestAvailableFirmwareForOrg = currentState.LatestAvailableFirmwareForOrg.SetItem(Id, latestFirmware);
                return currentState;
            });
            return new {
                groups = new[] {
                    "batteries",
                    "chargers",
                    "maintenance_events",
                    "maintenance_tasks",
                    "scheduled_maintenance_tasks",
                    "repair_cables_maintenance_event_data",
                    "battery_inspection_maintenance_event_data",
                    "update_firmware_maintenance_event_data",
                    "battery_statuses",
                    "battery_trackers",
                    "battery_exceptions",
                    "battery_tracker_configurations",
                    "battery_exception_configurations",
                    "tags",
                },
                latest_battery_tracker_firmware = latestFirmware,
                updated_after = ts,
            };
        }
    }
}
