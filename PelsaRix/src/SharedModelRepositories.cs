/*
 * Routes string-keyed record operations to typed repositories held as properties.
 * OrgModelRepositories covers fifteen model keys, from "Battery" to "Tag", and
 * UserModelRepositories covers only "Organization". Each method switches on the key, calls the
 * matching repository and returns its result. An unrecognized key falls through to a neutral
 * value: null for finds, 0 for batch deletes, false with a logged error for inserts, and nothing
 * at all for single deletes. Keys are matched case-sensitively, so they must equal the class names
 * that typeof(T).Name gives in the generic wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
    
namespace PelsaRix
{
    /// <summary>
    /// Holds one repository per organization model; the factory fills every property, and each
    /// method below picks one of them by key.
    /// </summary>
    public class OrgModelRepositories : ModelRepositories
    {
        /// <summary>
        /// Serves key "Battery" in every switch; its JSON payload is read from "battery".
        /// </summary>
        public OrgBatteryRepository BatteryRepository
        {
            get;
            set;
        }

        /// <summary>
        /// This is the only virtual property, so a subclass can replace the tracker repository.
        /// </summary>
        public virtual OrgBatteryTrackerRepository BatteryTrackerRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Serves key "Charger"; its JSON payload is read from "charger".
        /// </summary>
        public OrgChargerRepository ChargerRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Serves key "BatteryReading"; its JSON payload is read from "battery_reading".
        /// </summary>
        public OrgBatteryReadingRepository BatteryReadingRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Serves key "BatteryStatus"; its JSON payload is read from "battery_status".
        /// </summary>
        public OrgBatteryStatusRepository BatteryStatusRepository
        {
            get;
            set;
        }

        public OrgMaintenanceEventRepository MaintenanceEventRepository
        {
            get;
            set;
        }

        public OrgMaintenanceTaskRepository MaintenanceTaskRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Serves key "ScheduledMaintenanceTask"; its JSON payload is read from
        /// "scheduled_maintenance_task".
        /// </summary>
        public OrgScheduledMaintenanceTaskRepository ScheduledMaintenanceTaskRepository
        {
            get;
            set;
        }

        public OrgMaintenanceEventDataRepository MaintenanceEventDataRepository
        {
            get;
            set;
        }

        /// <summary>
        /// No switch below has a key for this repository; it is reached only through this property
        /// or through Lookup&lt;T&gt;.
        /// </summary>
        public OrgJsonBlobRepository JsonBlobRepository
        {
            get;
            set;
        }

        public OrgUserRepository UserRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Serves key "BatteryTrackerConfiguration"; its JSON payload is read from
        /// "battery_tracker_configuration".
        /// </summary>
        public OrgBatteryTrackerConfigurationRepository BatteryTrackerConfigurationRepository
        {
            get;
            set;
        }

        public OrgBatteryExceptionRepository BatteryExceptionRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Serves key "LocalException"; its JSON payload is read from "local_exception".
        /// </summary>
        public OrgLocalExceptionRepository LocalExceptionRepository
        {
            get;
            set;
        }

        public OrgInviteRepository InviteRepository
        {
            get;
            set;
        }

        public OrgTagRepository TagRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Awaits the chosen repository's batch find. An unknown key returns null rather than an
        /// empty sequence, and FindById below copes with that through ?..
        /// </summary>
        public override async Task<IEnumerable<IRecordType>> FindAllById(string type, IEnumerable<string> ids)
        {
            // For type "Charger" with ids ["a", "b"], the call goes to
            // ChargerRepository.FindAllById with those same ids.
            switch (type)
            {
                case "Battery":
                    return await BatteryRepository.FindAllById(ids);

                case "BatteryTracker":
                    return await BatteryTrackerRepository.FindAllById(ids);

                case "BatteryTrackerConfiguration":
                    return await BatteryTrackerConfigurationRepository.FindAllById(ids);

                case "BatteryException":
                    return await BatteryExceptionRepository.FindAllById(ids);

                case "LocalException":
                    return await LocalExceptionRepository.FindAllById(ids);

                case "BatteryReading":
                    return await BatteryReadingRepository.FindAllById(ids);

                case "BatteryStatus":
                    return await BatteryStatusRepository.FindAllById(ids);

                case "Charger":
                    return await ChargerRepository.FindAllById(ids);

                case "MaintenanceEvent":
                    return await MaintenanceEventRepository.FindAllById(ids);

                case "MaintenanceTask":
                    return await MaintenanceTaskRepository.FindAllById(ids);

                case "ScheduledMaintenanceTask":
                    return await ScheduledMaintenanceTaskRepository.FindAllById(ids);

                case "MaintenanceEventData":
                    return await MaintenanceEventDataRepository.FindAllById(ids);

                case "User":
                    return await UserRepository.FindAllById(ids);

                case "Invite":
                    return await InviteRepository.FindAllById(ids);

                case "Tag":
                    return await TagRepository.FindAllById(ids);
            }

            // Reached only when no case matched.
            return null;
        }

        /// <summary>
        /// Passes the ids to the chosen repository's batch delete and returns its int result; an
        /// unknown key returns 0 without touching any repository.
        /// </summary>
        public override async Task<int> DeleteAllById(string type, IEnumerable<string> ids)
        {
            // For type "Invite", the ids go to InviteRepository.DeleteAllById and its count is
            // returned unchanged.
            switch (type)
            {
                case "Battery":
                    return await BatteryRepository.DeleteAllById(ids);

                case "BatteryTracker":
                    return await BatteryTrackerRepository.DeleteAllById(ids);

                case "BatteryTrackerConfiguration":
                    return await BatteryTrackerConfigurationRepository.DeleteAllById(ids);

                case "BatteryException":
                    return await BatteryExceptionRepository.DeleteAllById(ids);

                case "LocalException":
                    return await LocalExceptionRepository.DeleteAllById(ids);

                case "BatteryReading":
                    return await BatteryReadingRepository.DeleteAllById(ids);

                case "BatteryStatus":
                    return await BatteryStatusRepository.DeleteAllById(ids);

                case "Charger":
                    return await ChargerRepository.DeleteAllById(ids);

                case "MaintenanceEvent":
                    return await MaintenanceEventRepository.DeleteAllById(ids);

                case "MaintenanceTask":
                    return await MaintenanceTaskRepository.DeleteAllById(ids);

                case "ScheduledMaintenanceTask":
                    return await ScheduledMaintenanceTaskRepository.DeleteAllById(ids);

                case "MaintenanceEventData":
                    return await MaintenanceEventDataRepository.DeleteAllById(ids);

                case "User":
                    return await UserRepository.DeleteAllById(ids);

                case "Invite":
                    return await InviteRepository.DeleteAllById(ids);

                case "Tag":
                    return await TagRepository.DeleteAllById(ids);
            }

            return 0;
        }

        /// <summary>
        /// For FindById("Tag", "x"), FindAllById receives ["x"], and the first element of the
        /// result, or null, is returned.
        /// </summary>
        public override async Task<IRecordType> FindById(string type, string id)
        {
            // Single lookups reuse the batch path with a one-element array; an unknown type finds
            // no record.
            return (await FindAllById(type, new string[] { id }))?.FirstOrDefault();
        }

        /// <summary>
        /// Casts obj to the model class for the key and stores it through InsertOrReplace; an obj
        /// of another class throws InvalidCastException.
        /// </summary>
        public override async Task<bool> Insert(string type, object obj)
        {
            // Stays 0 when the key is unknown, so the method then returns false.
            int result = 0;

            // For key "Invite", obj is cast to Invite and passed to
            // InviteRepository.InsertOrReplace; break then jumps to the result check.
            switch (type)
            {
                case "Battery":
                    result = await BatteryRepository.InsertOrReplace((Battery)obj);
                    break;

                case "BatteryTracker":
                    result = await BatteryTrackerRepository.InsertOrReplace((BatteryTracker)obj);
                    break;

                case "BatteryTrackerConfiguration":
                    result = await BatteryTrackerConfigurationRepository.InsertOrReplace((BatteryTrackerConfiguration)obj);
                    break;

                case "BatteryException":
                    result = await BatteryExceptionRepository.InsertOrReplace((BatteryException)obj);
                    break;

                case "LocalException":
                    result = await LocalExceptionRepository.InsertOrReplace((LocalException)obj);
                    break;

                case "BatteryReading":
                    result = await BatteryReadingRepository.InsertOrReplace((BatteryReading)obj);
                    break;

                case "BatteryStatus":
                    result = await BatteryStatusRepository.InsertOrReplace((BatteryStatus)obj);
                    break;

                case "Charger":
                    result = await ChargerRepository.InsertOrReplace((Charger)obj);
                    break;

                case "MaintenanceEvent":
                    result = await MaintenanceEventRepository.InsertOrReplace((MaintenanceEvent)obj);
                    break;

                case "MaintenanceTask":
                    result = await MaintenanceTaskRepository.InsertOrReplace((MaintenanceTask)obj);
                    break;

                case "ScheduledMaintenanceTask":
                    result = await ScheduledMaintenanceTaskRepository.InsertOrReplace((ScheduledMaintenanceTask)obj);
                    break;

                case "MaintenanceEventData":
                    result = await MaintenanceEventDataRepository.InsertOrReplace((MaintenanceEventData)obj);
                    break;

                case "User":
                    result = await UserRepository.InsertOrReplace((User)obj);
                    break;

                case "Invite":
                    result = await InviteRepository.InsertOrReplace((Invite)obj);
                    break;

                case "Tag":
                    result = await TagRepository.InsertOrReplace((Tag)obj);
                    break;

                // An unknown key logs an error and leaves result untouched.
                default:
                    Console.WriteLine("ERROR: Trying to set unknown model type {0}", type);
                    break;
            }

            // Success means the repository reported exactly 1; any other value, including the 0
            // left by an unknown key, gives false.
            return result == 1;
        }

        /// <summary>
        /// Reads the payload under a snake_case property that matches the key, for example
        /// "MaintenanceEventData" reads o["maintenance_event_data"], and hands that token to the
        /// repository's SyncTable, returning its bool.
        /// </summary>
        public override async Task<bool> Insert(string type, JObject o)
        {
            switch (type)
            {
                case "Battery":
                    // A missing property yields a null token from the JObject indexer, and that
                    // null is passed on unchanged.
                    return await BatteryRepository.SyncTable(o["battery"]);
                    
                case "BatteryTracker":
                    return await BatteryTrackerRepository.SyncTable(o["battery_tracker"]);
                    
                case "BatteryTrackerConfiguration":
                    return await BatteryTrackerConfigurationRepository.SyncTable(o["battery_tracker_configuration"]);

                case "BatteryException":
                    return await BatteryExceptionRepository.SyncTable(o["battery_exception"]);
                    
                case "LocalException":
                    return await LocalExceptionRepository.SyncTable(o["local_exception"]);
                    
                case "BatteryReading":
                    return await BatteryReadingRepository.SyncTable(o["battery_reading"]);
                    
                case "BatteryStatus":
                    return await BatteryStatusRepository.SyncTable(o["battery_status"]);
                    
                case "Charger":
                    return await ChargerRepository.SyncTable(o["charger"]);
                    
                case "MaintenanceEvent":
                    return await MaintenanceEventRepository.SyncTable(o["maintenance_event"]);
                    
                case "MaintenanceTask":
                    return await MaintenanceTaskRepository.SyncTable(o["maintenance_task"]);
                    
                case "ScheduledMaintenanceTask":
                    return await ScheduledMaintenanceTaskRepository.SyncTable(o["scheduled_maintenance_task"]);
                    
                case "MaintenanceEventData":
                    return await MaintenanceEventDataRepository.SyncTable(o["maintenance_event_data"]);
                    
                case "User":
                    return await UserRepository.SyncTable(o["user"]);

                case "Invite":
                    return await InviteRepository.SyncTable(o["invite"]);
                    
                case "Tag":
                    return await TagRepository.SyncTable(o["tag"]);
            }

            // Reached only when no case returned.
            Console.WriteLine("ERROR: Trying to set unknown model type {0}", type);
            return false;
        }

        /// <summary>
        /// Awaits the chosen repository's single delete; an unknown key does nothing and logs
        /// nothing, unlike Insert.
        /// </summary>
        public override async Task DeleteById(string type, string id)
        {
            // For type "User", the id goes to UserRepository.DeleteById and the method completes
            // when that task does.
            switch (type)
            {
                case "Battery":
                    await BatteryRepository.DeleteById(id);
                    break;

                case "BatteryTracker":
                    await BatteryTrackerRepository.DeleteById(id);
                    break;

                case "BatteryTrackerConfiguration":
                    await BatteryTrackerConfigurationRepository.DeleteById(id);
                    break;

                case "BatteryException":
                    await BatteryExceptionRepository.DeleteById(id);
                    break;

                case "LocalException":
                    await LocalExceptionRepository.DeleteById(id);
                    break;

                case "BatteryReading":
                    await BatteryReadingRepository.DeleteById(id);
                    break;

                case "BatteryStatus":
                    await BatteryStatusRepository.DeleteById(id);
                    break;

                case "Charger":
                    await ChargerRepository.DeleteById(id);
                    break;

                case "MaintenanceEvent":
                    await MaintenanceEventRepository.DeleteById(id);
                    break;

                case "MaintenanceTask":
                    await MaintenanceTaskRepository.DeleteById(id);
                    break;

                case "ScheduledMaintenanceTask":
                    await ScheduledMaintenanceTaskRepository.DeleteById(id);
                    break;

                case "MaintenanceEventData":
                    await MaintenanceEventDataRepository.DeleteById(id);
                    break;

                case "User":
                    await UserRepository.DeleteById(id);
                    break;

                case "Invite":
                    await InviteRepository.DeleteById(id);
                    break;

                case "Tag":
                    await TagRepository.DeleteById(id);
                    break;
            }
        }
    }

    /// <summary>
    /// The user-scoped counterpart, with one repository and one key, "Organization", and the same
    /// fallbacks as the organization set.
    /// </summary>
    public class UserModelRepositories : ModelRepositories
    {
        /// <summary>
        /// The only repository here, set by UserModelRepositoryFactory; it is also what
        /// Lookup&lt;Organization&gt;() finds by name.
        /// </summary>
        public UserOrganizationRepository OrganizationRepository
        {
            get;
            set;
        }

        /// <summary>
        /// Any key other than "Organization" returns null.
        /// </summary>
        public override async Task<IEnumerable<IRecordType>> FindAllById(string type, IEnumerable<string> ids)
        {
            switch (type)
            {
                case "Organization":
                    return await OrganizationRepository.FindAllById(ids);
            }

            return null;
        }

        /// <summary>
        /// Any key other than "Organization" returns 0.
        /// </summary>
        public override async Task<int> DeleteAllById(string type, IEnumerable<string> ids)
        {
            switch (type)
            {
                case "Organization":
                    return await OrganizationRepository.DeleteAllById(ids);
            }

            return 0;
        }

        /// <summary>
        /// Same single-item path as the organization set: [id] goes to FindAllById, and the first
        /// record, or null, comes back.
        /// </summary>
        public override async Task<IRecordType> FindById(string type, string id)
        {
            return (await FindAllById(type, new string[] { id }))?.FirstOrDefault();
        }

        /// <summary>
        /// Reads the payload from o["organization"] and passes it to SyncTable; any other key logs
        /// an error and returns false.
        /// </summary>
        public override async Task<bool> Insert(string type, JObject o)
        {
            switch (type)
            {
                case "Organization":
                    return await OrganizationRepository.SyncTable(o["organization"]);
            }

            Console.WriteLine("ERROR: Could not insert type {0}", type);
            return false;
        }

        /// <summary>
        /// Unknown keys are ignored without any message.
        /// </summary>
        public override async Task DeleteById(string type, string id)
        {
            switch (type)
            {
                case "Organization":
                    await OrganizationRepository.DeleteById(id);
                    break;
            }
        }

        /// <summary>
        /// Unlike the organization set, the InsertOrReplace result is compared to 1 inline and
        /// returned directly.
        /// </summary>
        public override async Task<bool> Insert(string type, object obj)
        {
            switch(type)
            {
                case "Organization":
                    return await OrganizationRepository.InsertOrReplace((Organization)obj) == 1;
            }

            Console.WriteLine("ERROR: Could not insert type {0}", type);
            return false;
        }
    }
}
