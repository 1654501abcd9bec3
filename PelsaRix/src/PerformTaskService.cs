using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PelsaRix
{
    /// <summary>
    /// Records maintenance done on equipment in the current organization: stores the events and
    /// their data, queues them for sync, and completes the scheduled tasks those events fulfil.
    /// </summary>
    [HasWebCallbacks]
    public class PerformTaskService : ServiceBase
    {
        readonly ScheduledMaintenanceTaskService scheduleService;

        public PerformTaskService(
            AppStateHolder appStateHolder,
            OrganizationHandlesRepository orgHandlesRepository,
            UserHandlesRepository userHandlesRepository,
            ILogPrinter logger,
            ScheduledMaintenanceTaskService scheduleService)
            : base(appStateHolder, orgHandlesRepository, userHandlesRepository, logger)
        {
            this.scheduleService = scheduleService;
        }

        /// <summary>
        /// For each blob, an in-progress event of this type for the blob's equipment is finished
        /// with the blob's state and time; without one, a new event is made. Blob JSON data
        /// replaces the data of the event it belongs to, or becomes new event data. Events, data
        /// and sync entries are written before tasks are completed: every schedule that has
        /// incomplete tasks of this type on the equipment of a completed event then marks the
        /// tasks its completion rules accept (the same rules as
        /// ScheduledMaintenanceTaskService.CompleteTasksForSchedule).
        /// </summary>
        [WebCallback]
        public async Task<FinishMaintenanceResults> FinishMaintenance(string maintenanceType, string equipmentType, MaintenanceBlob[] blobs)
        {
            var orgModelRepos = OrgModelRepositories;
            var syncRepo = OrgSyncRepository;
            var eventRepo = orgModelRepos.MaintenanceEventRepository;
            var eventDataRepo = orgModelRepos.MaintenanceEventDataRepository;

            var results = new FinishMaintenanceResults
            {
                NewMaintenanceEvents = new List<MaintenanceEvent>(),
                ExistingMaintenanceEvents = new List<MaintenanceEvent>(),
                NewMaintenanceEventData = new List<MaintenanceEventData>(),
                ExistingMaintenanceEventData = new List<MaintenanceEventData>()
            };

            var equipmentIds = blobs.Select(b => b.EquipmentId).Distinct().ToList();
            var inProgressEvents = (await eventRepo.FindInProgressByTypeAndEquipment(maintenanceType, equipmentIds)).ToList();

            var existingEventData = new List<MaintenanceEventData>();
            if (blobs.Any(b => b.JsonData != null))
            {
                foreach (var equipmentId in equipmentIds)
                {
                    existingEventData.AddRange(await eventDataRepo.FindExistingDataByEquipmentIdAndMaintenanceType(equipmentId, maintenanceType));
                }
            }

            foreach (var blob in blobs)
            {
                // Each in-progress event is finished by one blob at most.
                var maintenanceEvent = inProgressEvents.FirstOrDefault(e => e.EquipmentId == blob.EquipmentId);
                if (maintenanceEvent != null)
                {
                    inProgressEvents.Remove(maintenanceEvent);
                    maintenanceEvent.ResourceType = equipmentType;
                    maintenanceEvent.State = blob.State;
                    maintenanceEvent.MaintenanceTime = blob.MaintenanceTime ?? DateTime.UtcNow;
                    maintenanceEvent.LastModifiedBy = AppStateHolder.LatestUserSession?.Name;
                    results.ExistingMaintenanceEvents.Add(maintenanceEvent);
                }
                else
                {
                    maintenanceEvent = eventRepo.New(blob.EquipmentId, maintenanceType, equipmentType,
                        blob.State, blob.AutoCreated, blob.MaintenanceTime);
                    results.NewMaintenanceEvents.Add(maintenanceEvent);
                }

                if (blob.JsonData != null)
                {
                    var json = blob.JsonData.ToString(Formatting.None);
                    var eventData = existingEventData.FirstOrDefault(d => d.MaintenanceEventId == maintenanceEvent.Id);
                    if (eventData != null)
                    {
                        existingEventData.Remove(eventData);
                        eventData.DataJsonString = json;
                        results.ExistingMaintenanceEventData.Add(eventData);
                    }
                    else
                    {
                        results.NewMaintenanceEventData.Add(eventDataRepo.New(maintenanceEvent, json));
                    }
                }
            }

            var events = results.NewMaintenanceEvents.Concat(results.ExistingMaintenanceEvents).ToList();
            await eventRepo.InsertOrReplaceAll(events);
            await eventDataRepo.InsertOrReplaceAll(results.NewMaintenanceEventData.Concat(results.ExistingMaintenanceEventData).ToList());

            await syncRepo.QueueNewModels(results.NewMaintenanceEvents);
            await syncRepo.QueueUpdatedModels(results.ExistingMaintenanceEvents);
            await syncRepo.QueueNewModels(results.NewMaintenanceEventData);
            await syncRepo.QueueUpdatedModels(results.ExistingMaintenanceEventData);

            var completedEvents = events.Where(e => e.State == "complete").ToList();
            if (completedEvents.Any())
            {
                var openTasks = (await orgModelRepos.MaintenanceTaskRepository.FindIncompleteTasks(completedEvents)).ToList();
                if (openTasks.Any())
                {
                    var schedules = await orgModelRepos.ScheduledMaintenanceTaskRepository.FindSchedulesByTask(openTasks);
                    foreach (var schedule in schedules)
                    {
                        await scheduleService.CompleteTasksForSchedule(schedule);
                    }
                }
            }

            return results;
        }
    }
}
