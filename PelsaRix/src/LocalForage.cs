/*
 * Routes storage requests, keyed by a model-type string, to the current organization's
 * repositories, giving a key-value style get, set and remove over local tables. The three
 * callbacks switch on the same type names. Known names go to a typed repository, and any other
 * name falls back to a blob table that holds raw JSON. Saves and deletes first await a queued
 * change on the organization's sync repository and only then change the local table. The current
 * organization is looked up afresh on every property access, so nothing about it is cached here.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class LocalForage
  {
    private OrganizationHandlesRepository orgHandlesRepo { get; set; }
    /// <summary>
    /// Resolved from the current organization handle on every access, so a change of current
    /// organization takes effect on the next call. The cast assumes ModelRepositories holds an
    /// OrgModelRepositories; any other type throws InvalidCastException.
    /// </summary>
    private OrgModelRepositories currentOrgModelRepos
    {
      get
      {
        return (OrgModelRepositories)orgHandlesRepo.FindCurrent().ModelRepositories;
      }
    }

    /// <summary>
    /// Also looked up on each access, so in SetItems and RemoveItems the queued change and the
    /// local write each call FindCurrent separately.
    /// </summary>
    private OrgSyncRepository currentSyncRepo
    {
      get
      {
        return orgHandlesRepo.FindCurrent().SyncRepository;
      }
    }

    public LocalForage(OrganizationHandlesRepository orgHandlesRepo)
    {
      this.orgHandlesRepo = orgHandlesRepo;
    }

    /// <summary>
    /// Returns whatever FindAllById yields for the repository that matches modelType; this method
    /// does no ordering and does not handle missing ids.
    /// </summary>
    [WebCallback]
    public async Task<IEnumerable<dynamic>> GetItems(string modelType, string[] ids)
    {
      switch (modelType)
      {
      case "maintenance-event":
        return await currentOrgModelRepos.MaintenanceEventRepository.FindAllById(ids);
      case "charger":
        return await currentOrgModelRepos.ChargerRepository.FindAllById(ids);
      case "battery":
        return await currentOrgModelRepos.BatteryRepository.FindAllById(ids);
      case "battery-tracker":
        return await currentOrgModelRepos.BatteryTrackerRepository.FindAllById(ids);
      case "battery-tracker-configuration":
        return await currentOrgModelRepos.BatteryTrackerConfigurationRepository.FindAllById(ids);
      case "battery-reading":
        return await currentOrgModelRepos.BatteryReadingRepository.FindAllById(ids);
      case "battery-exception":
        return await currentOrgModelRepos.BatteryExceptionRepository.FindAllById(ids);
      case "battery-status":
        return await currentOrgModelRepos.BatteryStatusRepository.FindAllById(ids);
      case "maintenance-task":
        return await currentOrgModelRepos.MaintenanceTaskRepository.FindAllById(ids);
      case "scheduled-maintenance-task":
        return await currentOrgModelRepos.ScheduledMaintenanceTaskRepository.FindAllById(ids);
      // Both event-data type names share one repository, so ids for either name are looked up in
      // the same table.
      case "repair-cables-maintenance-event-data":
      case "battery-inspection-maintenance-event-data":
        return await currentOrgModelRepos.MaintenanceEventDataRepository.FindAllById(ids);
      case "invite":
        return await currentOrgModelRepos.InviteRepository.FindAllById(ids);
      case "user":
        return await currentOrgModelRepos.UserRepository.FindAllById(ids);
      case "tag":
        return await currentOrgModelRepos.TagRepository.FindAllById(ids);
      // Unknown type names are read from the blob table, and each blob's Json text is parsed back
      // into a JToken. Callers get back the JSON that SetItems stored, not JsonBlob rows, and the
      // parsing happens lazily as the result is enumerated.
      default:
        return (await currentOrgModelRepos.JsonBlobRepository.FindAllById(ids))
          .Select((blob) => JsonConvert.DeserializeObject<JToken>(blob.Json));
      }
    }

    /// <summary>
    /// Returns the local repository's SyncTable result. In every branch, the sync repository and
    /// the local table receive the same values token, and the queue step is awaited first.
    /// </summary>
    [WebCallback]
    public async Task<bool> SetItems(string modelType, JToken values)
    {
      switch (modelType)
      {
      case "maintenance-event":
        await currentSyncRepo.QueueSaveModels<MaintenanceEvent>(values);
        return await currentOrgModelRepos.MaintenanceEventRepository.SyncTable(values);
      case "charger":
        await currentSyncRepo.QueueSaveModels<Charger>(values);
        return await currentOrgModelRepos.ChargerRepository.SyncTable(values);
      case "battery":
        await currentSyncRepo.QueueSaveModels<Battery>(values);
        return await currentOrgModelRepos.BatteryRepository.SyncTable(values);
      case "battery-tracker":
        await currentSyncRepo.QueueSaveModels<BatteryTracker>(values);
        return await currentOrgModelRepos.BatteryTrackerRepository.SyncTable(values);
      case "battery-tracker-configuration":
        await currentSyncRepo.QueueSaveModels<BatteryTrackerConfiguration>(values);
        return await currentOrgModelRepos.BatteryTrackerConfigurationRepository.SyncTable(values);
      case "battery-reading":
        await currentSyncRepo.QueueSaveModels<BatteryReading>(values);
        return await currentOrgModelRepos.BatteryReadingRepository.SyncTable(values);
      case "battery-exception":
        await currentSyncRepo.QueueSaveModels<BatteryException>(values);
        return await currentOrgModelRepos.BatteryExceptionRepository.SyncTable(values);
      case "maintenance-task":
        await currentSyncRepo.QueueSaveModels<MaintenanceTask>(values);
        return await currentOrgModelRepos.MaintenanceTaskRepository.SyncTable(values);
      case "scheduled-maintenance-task":
        await currentSyncRepo.QueueSaveModels<ScheduledMaintenanceTask>(values);
        return await currentOrgModelRepos.ScheduledMaintenanceTaskRepository.SyncTable(values);
      // As in GetItems, both event-data names map to the single MaintenanceEventData type.
      case "repair-cables-maintenance-event-data":
      case "battery-inspection-maintenance-event-data":
        await currentSyncRepo.QueueSaveModels<MaintenanceEventData>(values);
        return await currentOrgModelRepos.MaintenanceEventDataRepository.SyncTable(values);
      case "battery-status":
        await currentSyncRepo.QueueSaveModels<BatteryStatus>(values);
        return await currentOrgModelRepos.BatteryStatusRepository.SyncTable(values);
      case "invite":
        await currentSyncRepo.QueueSaveModels<Invite>(values);
        return await currentOrgModelRepos.InviteRepository.SyncTable(values);
      case "user":
        await currentSyncRepo.QueueSaveModels<User>(values);
        return await currentOrgModelRepos.UserRepository.SyncTable(values);
      case "tag":
        await currentSyncRepo.QueueSaveModels<Tag>(values);
        return await currentOrgModelRepos.TagRepository.SyncTable(values);
      // Unknown types are wrapped as JsonBlob rows, one per child of values. Each child must carry
      // an id token, because a missing one makes SelectToken return null and ToString then throws.
      // For example, {"id":"a1","n":2} becomes a blob with Id a1 and that whole object as its Json
      // text.
      default:
        var blobs = values.Select((value) => new JsonBlob() {
          Id = value.SelectToken("id").ToString(),
          Json = JsonConvert.SerializeObject(value)
        });
        // blobs is a deferred query, so this call and the JToken.FromObject below each rerun the
        // projection and build their own JsonBlob objects from the same values.
        await currentSyncRepo.QueueSaveModels<JsonBlob>(blobs);
        // The blob repository's SyncTable takes a JToken, so the blobs are converted back into
        // one.
        return await currentOrgModelRepos.JsonBlobRepository.SyncTable(JToken.FromObject(blobs));
      }
    }

    /// <summary>
    /// Returns the count reported by DeleteAllById, after the deletion has been queued on the sync
    /// repository.
    /// </summary>
    [WebCallback]
    public async Task<int> RemoveItems(string modelType, string[] ids)
    {
      switch (modelType)
      {
      case "maintenance-event":
        await currentSyncRepo.QueueDeleteModels<MaintenanceEvent>(ids);
        return await currentOrgModelRepos.MaintenanceEventRepository.DeleteAllById(ids);
      case "battery":
        await currentSyncRepo.QueueDeleteModels<Battery>(ids);
        return await currentOrgModelRepos.BatteryRepository.DeleteAllById(ids);
      case "battery-tracker":
        await currentSyncRepo.QueueDeleteModels<BatteryTracker>(ids);
        return await currentOrgModelRepos.BatteryTrackerRepository.DeleteAllById(ids);
      case "battery-tracker-configuration":
        await currentSyncRepo.QueueDeleteModels<BatteryTrackerConfiguration>(ids);
        return await currentOrgModelRepos.BatteryTrackerConfigurationRepository.DeleteAllById(ids);
      case "charger":
        await currentSyncRepo.QueueDeleteModels<Charger>(ids);
        return await currentOrgModelRepos.ChargerRepository.DeleteAllById(ids);
      case "battery-reading":
        await currentSyncRepo.QueueDeleteModels<BatteryReading>(ids);
        return await currentOrgModelRepos.BatteryReadingRepository.DeleteAllById(ids);
      case "battery-exception":
        await currentSyncRepo.QueueDeleteModels<BatteryException>(ids);
        return await currentOrgModelRepos.BatteryExceptionRepository.DeleteAllById(ids);
      case "battery-status":
        await currentSyncRepo.QueueDeleteModels<BatteryStatus>(ids);
        return await currentOrgModelRepos.BatteryStatusRepository.DeleteAllById(ids);
      case "maintenance-task":
        await currentSyncRepo.QueueDeleteModels<MaintenanceTask>(ids);
        return await currentOrgModelRepos.MaintenanceTaskRepository.DeleteAllById(ids);
      case "scheduled-maintenance-task":
        await currentSyncRepo.QueueDeleteModels<ScheduledMaintenanceTask>(ids);
        return await currentOrgModelRepos.ScheduledMaintenanceTaskRepository.DeleteAllById(ids);
      case "repair-cables-maintenance-event-data":
      case "battery-inspection-maintenance-event-data":
        await currentSyncRepo.QueueDeleteModels<MaintenanceEventData>(ids);
        return await currentOrgModelRepos.MaintenanceEventDataRepository.DeleteAllById(ids);
      case "invite":
        await currentSyncRepo.QueueDeleteModels<Invite>(ids);
        return await currentOrgModelRepos.InviteRepository.DeleteAllById(ids);
      case "user":
        await currentSyncRepo.QueueDeleteModels<User>(ids);
        return await currentOrgModelRepos.UserRepository.DeleteAllById(ids);
      case "tag":
        await currentSyncRepo.QueueDeleteModels<Tag>(ids);
        return await currentOrgModelRepos.TagRepository.DeleteAllById(ids);
      // Unknown type names delete from the blob table, which is the same place SetItems writes
      // them and GetItems reads them.
      default:
        await currentSyncRepo.QueueDeleteModels<JsonBlob>(ids);
        return await currentOrgModelRepos.JsonBlobRepository.DeleteAllById(ids);
      }
    }
  }
}
