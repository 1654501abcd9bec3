/*
 * Counts and selects maintenance tasks. Due, overdue and due-equipment counts compare DueDate with
 * local-midnight boundaries expressed as ticks. The incomplete-task finders filter by schedule,
 * equipment or matching events. The last query finds incomplete tasks that already have a complete
 * event of the same type on the same equipment, no earlier than the early-completion window before
 * their due date.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace PelsaRix
{
    public class OrgMaintenanceTaskRepository : OrgModelRepository<MaintenanceTask>
    {
        public OrgMaintenanceTaskRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            MaintenanceTaskRepository maintenanceTaskRepo
        ) : base(orgHandles, logger, maintenanceTaskRepo) { }

        public async Task<int> GetDueTaskCount(DateTime? refDate = null)
        {
            // Due is scheduled for today
            var time = DateTime.Now;
            // A supplied refDate replaces the current local time as the reference, which lets
            // callers count for another day.
            if (refDate.HasValue) time = refDate.Value;

            // Worked case: a reference of 15:30 on some day gives today as that day's midnight and
            // tomorrowStart as the next midnight; a task due at 09:00 that day counts, and one due
            // exactly at the next midnight does not.
            var tomorrow = time.AddDays(1);
            var today = new DateTime(time.Year, time.Month, time.Day).Ticks;
            var tomorrowStart = new DateTime(tomorrow.Year, tomorrow.Month, tomorrow.Day).Ticks;

            var tasks = await this.AsyncDb.Query<MaintenanceTask>(@"
        SELECT Id
        FROM MaintenanceTask
        WHERE Completed = 0 AND DueDate < {0} AND DueDate >= {1}
      ", tomorrowStart, today);

            // Counts the rows returned; only Id is selected, so the rows are used for counting
            // only.
            return tasks.Count();
        }

        public async Task<int> GetOverdueTaskCount(DateTime? refDate = null)
        {
            // "Overdue" are scheduled for in the past
            var time = DateTime.Now;
            if (refDate.HasValue) time = refDate.Value;

            // Strictly before today's midnight, so tasks due earlier today are counted as due, not
            // overdue.
            var today = new DateTime(time.Year, time.Month, time.Day).Ticks;

            var tasks = await this.AsyncDb.Query<MaintenanceTask>(@"
        SELECT Id
        FROM MaintenanceTask
        WHERE Completed = 0 AND DueDate < {0}
      ", today);

            return tasks.Count();
        }

        public async Task<int> GetOverdueEquipmentCount()
        {
            // "Overdue" are scheduled for in the past
            var time = DateTime.Now;
            var today = new DateTime(time.Year, time.Month, time.Day).Ticks;

            // DISTINCT EquipmentId counts equipment, not tasks. This count always uses the current
            // time and takes no reference date.
            var tasks = await this.AsyncDb.Query<MaintenanceTask>(@"
        SELECT DISTINCT EquipmentId
        FROM MaintenanceTask
        WHERE Completed = 0 AND DueDate < {0}
      ", today);

            return tasks.Count();
        }

        /// <summary>
        /// {0} receives the scheduleId array and {1} the equipmentIds collection, in the order they
        /// are passed to Query below.
        /// </summary>
        public async Task<IEnumerable<MaintenanceTask>> FindIncompleteTasks(IEnumerable<string> equipmentIds, params string[] scheduleId)
        {
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") " +
                    "WHERE ScheduledMaintenanceTaskId = {0} " +
                    "AND EquipmentId IN {1} " +
                    "AND NOT Completed";

            return await this.AsyncDb.Query<MaintenanceTask>(q, scheduleId, equipmentIds);
        }

        public async Task<IEnumerable<MaintenanceTask>> FindIncompleteTasks(params string[] scheduleId)
        {
            var q = "SELECT * FROM (" + this.ModelRepository.FindAllQuery + ") WHERE ScheduledMaintenanceTaskId = {0} AND NOT Completed";

            return await this.AsyncDb.Query<MaintenanceTask>(q, scheduleId);
        }

        public async Task<IEnumerable<MaintenanceTask>> FindIncompleteTasks(IEnumerable<MaintenanceEvent> events)
        {
            // Select is lazy; the ids are enumerated when Query binds the list for the IN clause.
            var eventIds = events.Select(e => e.Id);
            // Matches tasks to events by equipment and maintenance type, so one task joined to
            // several events can appear more than once.
            const string q = @"
        SELECT mt.*
        FROM MaintenanceTask mt
        JOIN MaintenanceEvent me
          ON mt.EquipmentId = me.EquipmentId
          AND mt.MaintenanceType = me.maintenanceType
        WHERE me.Id in {0}
          AND mt.Completed != 1
      ";
            return await this.AsyncDb.Query<MaintenanceTask>(q, eventIds);
        }

        public async Task<IEnumerable<MaintenanceTask>> FindTasksThatShouldBeMarkedAsComplete(IEnumerable<string> equipmentIds)
        {
            // Only whole days of the threshold are used, as ticks like the stored dates.
            int qMaxCompletionDays = BuildTimeConstants.EarlyTaskCompletionThreshold.Days;
            // The window is inlined as a number. Worked case: a 7-day threshold gives 7 ×
            // 864,000,000,000 = 6,048,000,000,000 ticks, so a complete event counts from that long
            // before DueDate onward, with no upper limit. {{0}} becomes the {0} placeholder for
            // equipmentIds.
            string q = $@"
        SELECT mt.*
        FROM MaintenanceTask mt
        INNER JOIN MaintenanceEvent me
          ON me.State = 'complete'
          AND mt.EquipmentId = me.EquipmentId
          AND mt.MaintenanceType = me.maintenanceType
          AND me.MaintenanceTime >= (mt.DueDate - {qMaxCompletionDays * TimeSpan.TicksPerDay})
        WHERE
          mt.Completed != 1
          AND mt.EquipmentId IN {{0}}
      ";

            return await this.AsyncDb.Query<MaintenanceTask>(q, equipmentIds);
        }
    }
}
