/*
 * Keeps maintenance schedules and the dated MaintenanceTask rows they produce in step, and is
 * exposed through web callbacks. A schedule covers a set of equipment ids, and GenerateTasks turns
 * it into tasks due within a window ahead of today. SaveSchedule parses JSON and calls
 * CreateSchedule for an unknown id or UpdateSchedule for a stored one. Both write the schedule,
 * its tasks and its equipment links, and take over equipment from conflicting schedules by
 * deleting their incomplete tasks. They also mark completed tasks and queue each change in the
 * sync repository. A weekly battery sync schedule is created on first request and edited through
 * the add/remove battery callbacks.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;


namespace PelsaRix {
    [HasWebCallbacks]
    public class ScheduledMaintenanceTaskService : ServiceBase {

        /// <summary>
        /// These repositories are resolved through ServiceBase members on every access, not cached.
        /// </summary>
        OrgScheduledMaintenanceTaskRepository ScheduleRepository {
            get { return OrgModelRepositories.ScheduledMaintenanceTaskRepository; }
        }
        OrgMaintenanceTaskRepository MaintenanceTaskRepository {
            get { return OrgModelRepositories.MaintenanceTaskRepository; }
        }
        OrgSyncRepository SyncRepository {
            get { return OrgSyncRepository; }
        }


        public ScheduledMaintenanceTaskService(AppStateHolder appStateHolder, ILogPrinter logger, OrganizationHandlesRepository orgHandlesRepo, UserHandlesRepository userHandlesRepo) : base(appStateHolder, orgHandlesRepo, userHandlesRepo, logger) {
        }


        [WebCallback]
        public async Task<string> SaveSchedule(JToken inSchedule) {
            // The schedule is deserialized with the repository's own serializer. The equipment id
            // arrays are read separately from the raw JSON.
            var schedule = inSchedule.ToObject<ScheduledMaintenanceTask>(ScheduleRepository.JsonSerializer);

            var batteryIds = inSchedule.Value<JArray>("battery_ids").Values<String>();
            var chargerIds = inSchedule.Value<JArray>("charger_ids").Values<String>();

            // Battery ids take priority: if battery_ids has any entry, charger_ids is ignored. If
            // both are empty, the type becomes "charger" with an empty id string.
            var resourceType = batteryIds.Any() ? "battery" : "charger";
            schedule.EquipmentIdsString = resourceType == "battery" ? string.Join(",", batteryIds) : string.Join(",", chargerIds);
            schedule.ResourceType = resourceType;
            // This must run before the create/update split, so that install_watering_system
            // schedules are stored and compared as one-off.
            schedule = updateRecurrenceOptions(schedule);

            // Whether the id already exists decides the path, and the caller gets back "created"
            // or "updated".
            var oldSchedule = await ScheduleRepository.FindById(schedule.Id);
            if(oldSchedule == null) {
                await CreateSchedule(schedule);
                return "created";
            } else {
                await UpdateSchedule(schedule, oldSchedule);
                return "updated";
            }
        }
        ScheduledMaintenanceTask updateRecurrenceOptions(ScheduledMaintenanceTask schedule) {
            if(new List<string> { "install_watering_system" }.Contains(schedule.MaintenanceType)) {
                schedule.Recurring = false;
                schedule.Adaptive = false;
            }
            return schedule;
        }
        [WebCallback]
        public async Task<ScheduledMaintenanceTask> GetSyncSchedule() {
            return await GetOrCreateSyncSchedule();
        }

        [WebCallback]
        public async Task<ScheduledMaintenanceTask> GetOrCreateSyncSchedule() {
            // When no sync schedule exists, one is created and then read back, so the caller
            // receives the stored record.
            var schedule = await ScheduleRepository.FindSyncSchedule();
            if(schedule == null) {
                // The new sync schedule starts now (UTC), repeats every 7 days and has no
                // equipment yet. Batteries are added later through AddBatteryToSyncSchedule.
                var syncSchedule = new ScheduledMaintenanceTask {
                                           Id = Guid.NewGuid().ToString(),
                                           MaintenanceType = "sync_battery",
                                           Name = "",
                                           StartDate = DateTime.UtcNow,
                                           Recurring = true,
                                           RecurrenceUnits = "days",
                                           ResourceType = "battery",
                                           RecurrencePeriod = 7
                                       };
                await CreateSchedule(syncSchedule);
                schedule = await ScheduleRepository.FindSyncSchedule();
            }

            return schedule;
        }

        /// <summary>
        /// The schedule, its tasks and its equipment links are written before conflict cleanup
        /// runs, so cleanup sees the new schedule's full equipment set.
        /// </summary>
        public async Task<bool> CreateSchedule(ScheduledMaintenanceTask schedule) {
            var newTasks = GenerateTasks(schedule, schedule.EquipmentIds);
            var newEquipmentMap = new Dictionary<string, IEnumerable<string>> {
                                              { schedule.Id, schedule.EquipmentIds }
                                          };

            await ScheduleRepository.InsertOrReplace(schedule);
            await MaintenanceTaskRepository.InsertAll(newTasks);
            await ScheduleRepository.UpdateHasManyAttributes(newEquipmentMap);

            // Cleanup detaches this schedule's equipment from conflicting schedules and returns
            // their incomplete tasks. Only this method deletes those tasks.
            var existingTasks = await CleanupConflictingSchedules(schedule);
            var taskIdsToRemove = existingTasks.Select(t => t.Id);
            await MaintenanceTaskRepository.DeleteAllById(taskIdsToRemove);

            // This writes and queues its own completed-task updates.
            await CompleteTasksForSchedule(schedule);

            // Sync is queued in this order: schedule, new tasks, then deletions. The method
            // returns true in every case.
            await SyncRepository.QueueNewModels(new List<ScheduledMaintenanceTask> { schedule });
            await SyncRepository.QueueNewModels(newTasks);
            await SyncRepository.QueueDeleteModels<MaintenanceTask>(taskIdsToRemove);

            return true;
        }


        public async Task<bool> UpdateSchedule(ScheduledMaintenanceTask newSchedule, ScheduledMaintenanceTask oldSchedule) {
            // A change to recurrence or start date can move every due date, so all incomplete
            // tasks are rebuilt. This branch touches only this schedule's tasks. Conflict cleanup
            // and completion marking run only in the other branch.
            if(DetectFatalChanges(newSchedule, oldSchedule)) {
                // Deletion must come before generation. Otherwise the freshly inserted tasks would
                // count as incomplete and be deleted too. The old equipment list is used, so tasks
                // for dropped equipment also go.
                await DestroyIncompleteTasks(oldSchedule); //delete tasks first
                var newTasks = GenerateTasks(newSchedule, newSchedule.EquipmentIds);
                await MaintenanceTaskRepository.InsertAll(newTasks);
                var newEquipmentMap = new Dictionary<string, IEnumerable<string>> {
                                                  { newSchedule.Id, newSchedule.EquipmentIds }
                                              };
                await ScheduleRepository.UpdateHasManyAttributes(newEquipmentMap);
                await ScheduleRepository.InsertOrReplace(newSchedule);
                await SyncRepository.QueueNewModels<MaintenanceTask>(newTasks);
                await SyncRepository.QueueUpdatedModels(new List<ScheduledMaintenanceTask> { newSchedule });
            } else {

                // A null ResourceType inherits the stored one, so generated tasks are stamped with
                // a real type.
                if(newSchedule.ResourceType == null) {
                    newSchedule.ResourceType = oldSchedule.ResourceType;
                }

                // Example: old {A,B} and new {B,C} give added {C} and removed {A}.
                var newEquipmentIds = newSchedule.EquipmentIds.Except(oldSchedule.EquipmentIds);
                var removedEquipmentIds = oldSchedule.EquipmentIds.Except(newSchedule.EquipmentIds);
                // Only this schedule's incomplete tasks for removed equipment are deleted.
                // Completed ones remain.
                var incompleteTasksForRemovedEquipment = await MaintenanceTaskRepository.FindIncompleteTasks(removedEquipmentIds, newSchedule.Id);
                var tasksToRemove = incompleteTasksForRemovedEquipment.ToList();
                var tasksToUpdate = new List<MaintenanceTask>();
                // Only this schedule's incomplete tasks take the new maintenance type; those of
                // removed equipment are deleted instead. Completed tasks keep the type they were
                // done under.
                if(newSchedule.MaintenanceType != oldSchedule.MaintenanceType) {
                    var updatedTasks = await UpdateTaskMaintenanceTypesForSchedule(newSchedule);
                    // Tasks of removed equipment are filtered out so they are not written back
                    // after being deleted.
                    tasksToUpdate = updatedTasks.Where(t => !removedEquipmentIds.Contains(t.EquipmentId)).ToList();
                }

                // Tasks are generated only for newly added equipment. Equipment already on the
                // schedule keeps its existing tasks.
                var newTasks = GenerateTasks(newSchedule, newEquipmentIds);
                tasksToRemove.AddRange(await CleanupConflictingSchedules(newSchedule));
                // This is a lazy projection, but tasksToRemove is not changed afterwards, so every
                // use sees the same ids.
                var taskIdsToRemove = tasksToRemove.Select(t => t.Id);

                // Continuing the example, {A,B} ∪ {C} − {A} gives the stored equipment set {B,C}.
                var newEquipmentMap = new Dictionary<string, IEnumerable<string>> {
                                                  { newSchedule.Id, oldSchedule.EquipmentIds.Union(newEquipmentIds).Except(removedEquipmentIds) }
                                              };

                await ScheduleRepository.InsertOrReplace(newSchedule);
                await ScheduleRepository.UpdateHasManyAttributes(newEquipmentMap);
                // Deletes are applied before inserts and updates, matching the order in which they
                // are queued for sync below.
                await MaintenanceTaskRepository.DeleteAllById(taskIdsToRemove);
                await MaintenanceTaskRepository.InsertAll(newTasks);
                await MaintenanceTaskRepository.InsertOrReplaceAll(tasksToUpdate);

                await SyncRepository.QueueUpdatedModels(new List<ScheduledMaintenanceTask> { newSchedule });
                await SyncRepository.QueueDeleteModels<MaintenanceTask>(taskIdsToRemove);
                await SyncRepository.QueueNewModels<MaintenanceTask>(newTasks);
                await SyncRepository.QueueUpdatedModels(tasksToUpdate);
                // Completion runs last, so it sees the tasks just inserted and updated.
                await CompleteTasksForSchedule(newSchedule);
            }

            return true;
        }

        /// <summary>
        /// Each conflicting schedule loses the new schedule's equipment right away. Its incomplete
        /// tasks for that equipment are collected, not deleted, and the caller deletes them. A
        /// schedule left with no equipment is not removed here.
        /// </summary>
        public async Task<IEnumerable<MaintenanceTask>> CleanupConflictingSchedules(ScheduledMaintenanceTask newSchedule) {
            var conflictingSchedules = await ScheduleRepository.FindConflictingSchedules(newSchedule.EquipmentIds, newSchedule.Id, newSchedule.MaintenanceType);
            
            var tasksToRemove = new List<MaintenanceTask>();
            foreach(var schedule in conflictingSchedules) {
                tasksToRemove.AddRange(await MaintenanceTaskRepository.FindIncompleteTasks(newSchedule.EquipmentIds, schedule.Id));
                var newEquipmentMap = new Dictionary<string, IEnumerable<string>> { { schedule.Id, schedule.EquipmentIds.Except(newSchedule.EquipmentIds) } };
                await ScheduleRepository.UpdateHasManyAttributes(newEquipmentMap);
            }

            return tasksToRemove;
        }

        /// <summary>
        /// Tasks are changed in memory only. The caller must save them, which UpdateSchedule does
        /// with InsertOrReplaceAll.
        /// </summary>
        public async Task<IEnumerable<MaintenanceTask>> UpdateTaskMaintenanceTypesForSchedule(ScheduledMaintenanceTask schedule) {
            var relevantIncompleteTasks = await MaintenanceTaskRepository.FindIncompleteTasks(schedule.Id);
            var updatedTasks = new List<MaintenanceTask>();
            foreach(var task in relevantIncompleteTasks) {
                task.MaintenanceType = schedule.MaintenanceType;
                updatedTasks.Add(task);
            }
            return updatedTasks;
        }

        public async Task<IEnumerable<MaintenanceTask>> CompleteTasksForSchedule(String scheduleId) {
            var schedule = await ScheduleRepository.FindById(scheduleId);
            return await CompleteTasksForSchedule(schedule);
        }
        /// <summary>
        /// Adaptive schedules use a separate finder. Every task returned is set Completed, written
        /// back and queued as updated.
        /// </summary>
        public async Task<IEnumerable<MaintenanceTask>> CompleteTasksForSchedule(ScheduledMaintenanceTask schedule) {
            var completedTasks = schedule.Adaptive ? await ScheduleRepository.FindCompletedTasksInAdaptiveSchedule(schedule) :
                                                     await ScheduleRepository.FindCompletedTasksInSchedule(schedule);
            foreach(var task in completedTasks) {
                task.Completed = true;
            }

            await OrgModelRepositories.MaintenanceTaskRepository.InsertOrReplaceAll(completedTasks);
            await SyncRepository.QueueUpdatedModels(completedTasks);

            return completedTasks;
        }

        /// <summary>
        /// A null period counts as 0, and null or unknown units leave the date unchanged. Example:
        /// 2 weeks adds 14 days. Jan 31 plus 1 month gives the last day of February, because
        /// AddMonths clamps to the month's end.
        /// </summary>
        public static DateTime NextDueDateForSchedule(DateTime currentDueDate, ScheduledMaintenanceTaskRecord schedule) {
            int recurrencePeriod = (schedule.RecurrencePeriod ?? 0);
            var nextDueDate = currentDueDate;
            switch(schedule.RecurrenceUnits) {
                case "days":
                    nextDueDate = currentDueDate.AddDays(recurrencePeriod);
                    break;
                case "weeks":
                    nextDueDate = currentDueDate.AddDays(recurrencePeriod * 7);
                    break;
                case "months":
                    nextDueDate = currentDueDate.AddMonths(recurrencePeriod);
                    break;
                case "years":
                    nextDueDate = currentDueDate.AddYears(recurrencePeriod);
                    break;
            }

            return nextDueDate;
        }

        /// <summary>
        /// Tasks are dated from the local DateTime.Today up to schedulingWindow days ahead. Each
        /// occurrence yields one task per equipment id, each with a new GUID. An empty id list
        /// gives no tasks.
        /// </summary>
        public static IEnumerable<MaintenanceTask> GenerateTasks(ScheduledMaintenanceTask schedule, IEnumerable<string> equipmentIds, int schedulingWindow = 30) {
            var today = DateTime.Today;
            var cutoff = DateTime.Today.AddDays(schedulingWindow);

            // A missing StartDate means today.
            var nextDueDate = schedule.StartDate != null ? schedule.StartDate ?? today : today;
            // A schedule whose step does not move the date forward (a zero period, an unknown
            // unit) has only its first occurrence, like a one-off.
            var recurring = schedule.Recurring == true && NextDueDateForSchedule(today, schedule) > today;

            //Move up the due date until it is no longer in the past
            while((today - nextDueDate).Days > 0 && recurring) {
                nextDueDate = NextDueDateForSchedule(nextDueDate, schedule);
            }

            var newTasks = new List<MaintenanceTask>();
            // The first occurrence is emitted even for a one-off schedule. A one-off start date in
            // the past is kept as it is and still yields a task.
            if((cutoff - nextDueDate).Days > 0) {
                newTasks.AddRange(equipmentIds.Select(e => new MaintenanceTask {
                    Id = Guid.NewGuid().ToString(),
                    EquipmentId = e,
                    ScheduledMaintenanceTaskId = schedule.Id,
                    DueDate = nextDueDate,
                    Completed = false,
                    MaintenanceType = schedule.MaintenanceType,
                    ResourceType = schedule.ResourceType
                }));

                nextDueDate = NextDueDateForSchedule(nextDueDate, schedule);
            }

            // Only recurring schedules continue.
            while((cutoff - nextDueDate).Days > 0 && recurring) {

                newTasks.AddRange(equipmentIds.Select(e => new MaintenanceTask {
                    Id = Guid.NewGuid().ToString(),
                    EquipmentId = e,
                    ScheduledMaintenanceTaskId = schedule.Id,
                    DueDate = nextDueDate,
                    Completed = false,
                    MaintenanceType = schedule.MaintenanceType,
                    ResourceType = schedule.ResourceType
                }));

                nextDueDate = NextDueDateForSchedule(nextDueDate, schedule);
            }

            return newTasks;
        }

        /// <summary>
        /// An adaptive schedule counts from the date of the maintenance event, not from StartDate,
        /// and only for that event's single piece of equipment. The window length comes from
        /// BuildTimeConstants and starts at the event's full timestamp.
        /// </summary>
        public IEnumerable<MaintenanceTask> GenerateTasksForAdaptiveSchedule(ScheduledMaintenanceTask schedule, MaintenanceEvent maintenanceEvent) {
            var maintenanceTime = maintenanceEvent.MaintenanceTime;
            var cutoff = maintenanceTime.Add(BuildTimeConstants.FutureTaskGenerationWindow);

            // The first due date is one step after the event day. The event day itself never gets
            // a task.
            var nextDueDate = NextDueDateForSchedule(maintenanceTime.Date, schedule);

            var newTasks = new List<MaintenanceTask>();
            // A step that does not move the date forward gives no tasks.
            while((cutoff - nextDueDate).Days > 0 && nextDueDate > maintenanceTime.Date) {
                var task = new MaintenanceTask {
                    Id = Guid.NewGuid().ToString(),
                    EquipmentId = maintenanceEvent.EquipmentId,
                    ScheduledMaintenanceTaskId = schedule.Id,
                    DueDate = nextDueDate,
                    Completed = false,
                    MaintenanceType = schedule.MaintenanceType,
                    ResourceType = schedule.ResourceType
                };
                newTasks.Add(task);
                nextDueDate = NextDueDateForSchedule(nextDueDate, schedule);
            }

            return newTasks;
        }

        /// <summary>
        /// Only the recurring flag, period, start date and units count as fatal. Changes to
        /// equipment, name or maintenance type take the incremental update path.
        /// </summary>
        public bool DetectFatalChanges(ScheduledMaintenanceTask newSchedule, ScheduledMaintenanceTask oldSchedule) {

            if(newSchedule.Recurring == oldSchedule.Recurring
            && newSchedule.RecurrencePeriod == oldSchedule.RecurrencePeriod
            && newSchedule.StartDate == oldSchedule.StartDate
            && newSchedule.RecurrenceUnits == oldSchedule.RecurrenceUnits) {
                return false;
            }
            return true;
        }

        [WebCallback]
        public async Task<int> AddBatteryToSyncSchedule(string batteryId) {
            var schedule = await GetSyncSchedule();
            // A separate copy is built so that UpdateSchedule can compare the edited schedule with
            // the stored one. Only the equipment differs, so the update takes the incremental
            // path.
            var updatedSchedule = new ScheduledMaintenanceTask {
                Id = schedule.Id,
                ServerId = schedule.ServerId,
                MaintenanceType = schedule.MaintenanceType,
                Name = schedule.Name,
                StartDate = schedule.StartDate,
                Recurring = schedule.Recurring,
                RecurrencePeriod = schedule.RecurrencePeriod,
                RecurrenceUnits = schedule.RecurrenceUnits,
                OverridePrevious = schedule.OverridePrevious,
                ResourceType = "battery",
                EquipmentIdsString = schedule.EquipmentIdsString,
                MaintenanceTaskIdsString = schedule.MaintenanceTaskIdsString
            };
            updatedSchedule.AddBattery(batteryId);

            await UpdateSchedule(updatedSchedule, schedule);
            // The result is always 1, whatever the update did.
            return 1;
        }

        [WebCallback]
        public async Task<int> RemoveBatteryFromSyncSchedule(string batteryId) {
            var schedule = await GetSyncSchedule();
            var updatedSchedule = new ScheduledMaintenanceTask {
                Id = schedule.Id,
                ServerId = schedule.ServerId,
                MaintenanceType = schedule.MaintenanceType,
                Name = schedule.Name,
                StartDate = schedule.StartDate,
                Recurring = schedule.Recurring,
                RecurrencePeriod = schedule.RecurrencePeriod,
                RecurrenceUnits = schedule.RecurrenceUnits,
                OverridePrevious = schedule.OverridePrevious,
                ResourceType = "battery",
                EquipmentIdsString = schedule.EquipmentIdsString,
                MaintenanceTaskIdsString = schedule.MaintenanceTaskIdsString
            };
            updatedSchedule.RemoveBattery(batteryId);

            // Passing the unmodified stored schedule as old lets UpdateSchedule find this battery
            // as removed and delete its incomplete sync tasks.
            await UpdateSchedule(updatedSchedule, schedule);
            return 1;
        }
        /// <summary>
        /// The schedule is deleted, and its deletion queued, only when no incomplete tasks remain
        /// for its current equipment. Completed tasks do not keep it alive.
        /// </summary>
        public async Task<bool> DeleteScheduleIfEmpty(ScheduledMaintenanceTask schedule) {
            var relevantIncompleteTasks = await MaintenanceTaskRepository.FindIncompleteTasks(schedule.EquipmentIds, schedule.Id);

            if(!relevantIncompleteTasks.Any()) {
                var deletedScheduleId = schedule.Id;
                await ScheduleRepository.DeleteById(deletedScheduleId);
                await SyncRepository.QueueDeleteModels<ScheduledMaintenanceTask>(new String[] { deletedScheduleId });
                return true;
            } else {
                return false;
            }
        }
        /// <summary>
        /// This deletes and queues every incomplete task of the schedule's equipment, and returns
        /// whatever DeleteAllById reports.
        /// </summary>
        async Task<int> DestroyIncompleteTasks(ScheduledMaintenanceTask schedule) {
            var tasksToRemove = await MaintenanceTaskRepository.FindIncompleteTasks(schedule.EquipmentIds, schedule.Id);
            var taskIdsToRemove = tasksToRemove.Select(t => t.Id);
            var result = await MaintenanceTaskRepository.DeleteAllById(taskIdsToRemove);
            await SyncRepository.QueueDeleteModels<MaintenanceTask>(taskIdsToRemove);

            return result;
        }

    }
}
