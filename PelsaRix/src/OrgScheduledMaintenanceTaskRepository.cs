/*
 * Repository for scheduled maintenance tasks in one organization, also owning the
 * EquipmentScheduledMaintenanceTask join table that links each schedule to equipment ids. A server
 * sync first upserts schedule rows through the base class, then rebuilds the join rows from each
 * schedule's battery_ids or charger_ids array. The remaining methods are SQL lookups through
 * AsyncDb, where {0}, {1} and so on take the call's arguments in order. These lookups find tasks
 * that a completed maintenance event satisfies, recurring schedules that overlap a schedule's
 * equipment, and the schedules behind a set of tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using SQLite;

namespace PelsaRix
{
    public class OrgScheduledMaintenanceTaskRepository : OrgModelRepository<ScheduledMaintenanceTask>
    {
        public OrgScheduledMaintenanceTaskRepository(OrganizationHandlesRepository orgHandles, ILogPrinter logger,
                                                ScheduledMaintenanceTaskRepository scheduleRepo) :
            base(orgHandles, logger, scheduleRepo)
        {
        }

        /// <summary>
        /// Removes the schedule row first, then its join rows; the count returned covers only the
        /// schedule rows.
        /// </summary>
        public override async Task<int> DeleteById(String id)
        {
            var deleted = await DeleteAllById(new string[] { id });
            String eqSchedRemovalString = @"DELETE FROM EquipmentScheduledMaintenanceTask WHERE ScheduledMaintenanceTaskId = {0}";
            await AsyncDb.Execute(eqSchedRemovalString, id);
            return deleted;
        }

        public override async Task<bool> SyncTable(JToken token)
        {
            // The schedule rows are written before the join rows are rebuilt from the same token.
            var result = await base.SyncTable(token);
            await UpdateHasManyAttributes(token);
            return result;
        }

        private async Task UpdateHasManyAttributes(JToken schedules)
        {
            if (schedules == null)
                return;
            var joinMap = new Dictionary<string, IEnumerable<string>>();
            // A single schedule object is wrapped in an array so the loop below handles one or
            // many alike.
            if(schedules.Type != JTokenType.Array)
            {
                schedules = new JArray(schedules); 
            }
            foreach(var schedule in schedules)
            {
                var scheduleId = schedule.Value<string>("id");
                var equipmentIds = schedule.Value<JArray>("battery_ids");
                // A schedule links either batteries or chargers; charger_ids is read only when
                // battery_ids is absent or empty. If both are missing (a deleted record, say), the
                // schedule's joins are left as they are.
                if (equipmentIds == null || equipmentIds.Count == 0)
                {
                    equipmentIds = schedule.Value<JArray>("charger_ids");
                }
                if (equipmentIds == null)
                {
                    continue;
                }
                // A repeated schedule id keeps only its last array. If battery_ids is an empty
                // array and charger_ids is missing, the schedule is skipped, so its joins stay
                // unchanged.
                joinMap[scheduleId] = equipmentIds.Values<string>();
            }
            await UpdateHasManyAttributes(joinMap);
        }

        public async Task UpdateHasManyAttributes(Dictionary<string, IEnumerable<string>> scheduleEquipmentMapping)
        {
            // SelectMany is lazy: the join records are built only when UpdateJoinTable enumerates
            // them, after the delete below. A schedule whose list is empty adds no records.
            var equipmentJoins = scheduleEquipmentMapping.Keys.SelectMany(
                scheduleId =>
                    scheduleEquipmentMapping[scheduleId].Select(
                        equipmentId =>
                            new EquipmentScheduledMaintenanceTaskRecord
                            {
                                ScheduledMaintenanceTaskId = scheduleId,
                                EquipmentId = equipmentId
                            }
            ));
            var removeSql = @"DELETE FROM EquipmentScheduledMaintenanceTask WHERE ScheduledMaintenanceTaskId IN {0}";
            // This delete covers every key, including schedules with an empty list. For example,
            // s1 with charger_ids [] has all its joins removed and none inserted, which
            // UpdateJoinTable alone would not do, since it deletes only schedules that appear in
            // some join.
            await AsyncDb.Execute(removeSql, scheduleEquipmentMapping.Keys);
            await UpdateJoinTable(equipmentJoins);
        }

        /// <summary>
        /// Replaces the join rows of each schedule named in joins: its old rows are deleted, then
        /// the given pairs are inserted.
        /// </summary>
        private async Task UpdateJoinTable(IEnumerable<EquipmentScheduledMaintenanceTaskRecord> joins)
        {
            String eqSchedRemovalString = @"DELETE FROM EquipmentScheduledMaintenanceTask WHERE ScheduledMaintenanceTaskId IN {0}";
            await AsyncDb.Execute(eqSchedRemovalString, joins.Select((j) => j.ScheduledMaintenanceTaskId));
            await AsyncDb.InsertAll(joins);
        }

        /// <summary>
        /// An empty equipmentIds yields no joins, so nothing is deleted and the schedule's existing
        /// links stay in place.
        /// </summary>
        public async Task UpdateScheduleEquipment(String scheduleId, IEnumerable<String> equipmentIds)
        {
            var joins = equipmentIds.Select(
                    eq => new EquipmentScheduledMaintenanceTaskRecord
                    {
                        ScheduledMaintenanceTaskId = scheduleId,
                        EquipmentId = eq
                    }
            );
            await UpdateJoinTable(joins);
        }

        public async Task<IEnumerable<MaintenanceTask>> FindCompletedTasksInSchedule(ScheduledMaintenanceTask schedule)
        {
            // The threshold is subtracted from DueDate as a tick count, so a complete event up to
            // that span before the due date still counts. For example, with a threshold of one
            // day, an event twelve hours early matches.
            var threshold = BuildTimeConstants.EarlyTaskCompletionThreshold.Ticks;
            // The doubled braces leave a literal {0} for AsyncDb after interpolation. DISTINCT
            // stops a task from repeating when several events match it.
            String query = $@"
          SELECT DISTINCT mt.*
          FROM MaintenanceTask mt
          INNER JOIN MaintenanceEvent me
            ON me.EquipmentId = mt.EquipmentId
            AND me.MaintenanceType = mt.MaintenanceType
            AND me.State = 'complete'
            AND me.MaintenanceTime >= (mt.DueDate - {threshold})
          WHERE mt.ScheduledMaintenanceTaskId = {{0}}
            AND mt.Completed = 0
        ";
            return await AsyncDb.Query<MaintenanceTask>(query, schedule.Id);
        }

        public async Task<IEnumerable<MaintenanceTask>> FindCompletedTasksInAdaptiveSchedule(ScheduledMaintenanceTask schedule)
        {
            // Unlike the query above, there is no early margin: only events at or after the due
            // date satisfy an open task.
            String query = $@"
          SELECT DISTINCT mt.*
          FROM MaintenanceTask mt
          INNER JOIN MaintenanceEvent me
            ON me.EquipmentId = mt.EquipmentId
            AND me.MaintenanceType = mt.MaintenanceType
            AND me.State = 'complete'
            AND me.MaintenanceTime >= mt.DueDate
          WHERE mt.ScheduledMaintenanceTaskId = {{0}}
            AND mt.Completed = 0
        ";
            return await AsyncDb.Query<MaintenanceTask>(query, schedule.Id);
        }

        public async Task<IEnumerable<ScheduledMaintenanceTask>> FindConflictingSchedules(IEnumerable<string> equipmentIds, string scheduleId, string maintenanceType)
        {
            // Finds recurring schedules of the same maintenance type that share at least one
            // equipment id with the given list, excluding scheduleId itself. GROUP_CONCAT fills
            // EquipmentIdsString and MaintenanceTaskIdsString with comma-separated ids per
            // schedule.
            string query = @"SELECT
          smt.*,
          GROUP_CONCAT(DISTINCT bsmt.EquipmentId) AS EquipmentIdsString,
          GROUP_CONCAT(DISTINCT mt.Id) AS MaintenanceTaskIdsString
        FROM ScheduledMaintenanceTask smt
        LEFT OUTER JOIN EquipmentScheduledMaintenanceTask bsmt ON smt.Id = bsmt.ScheduledMaintenanceTaskId
        LEFT OUTER JOIN MaintenanceTask mt ON mt.ScheduledMaintenanceTaskId = smt.Id
        WHERE smt.MaintenanceType = {0} AND smt.Recurring = 1 AND smt.Id IN (SELECT ScheduledMaintenanceTaskId FROM EquipmentScheduledMaintenanceTask WHERE EquipmentId IN {1}) AND smt.Id != {2}
        GROUP BY smt.Id";

            var results = await AsyncDb.Query<ScheduledMaintenanceTask>(query, maintenanceType, equipmentIds, scheduleId);
            // Rows without an Id are dropped.
            return results.Where((s) => s.Id != null); 
        }

        /// <summary>
        /// For each schedule named in joins, deletes only the equipment pairs listed for it,
        /// leaving that schedule's other links intact.
        /// </summary>
        public async Task DeleteEquipmentScheduleJoins(IEnumerable<EquipmentScheduledMaintenanceTaskRecord> joins)
        {
            var scheduleIds = joins.Select((j) => j.ScheduledMaintenanceTaskId);
            foreach (string scheduleId in scheduleIds)
            {
                var equipmentIds = joins.Where((j) => j.ScheduledMaintenanceTaskId == scheduleId).Select((j) => j.EquipmentId);
                string qry = "DELETE FROM EquipmentScheduledMaintenanceTask WHERE ScheduledMaintenanceTaskId = {0} AND EquipmentId IN {1}";
                await AsyncDb.Execute(qry, scheduleId, equipmentIds);
            }
        }

        private async Task<IEnumerable<ScheduledMaintenanceTask>> FindSchedulesByMaintenanceType(string maintenanceType)
        {
            // Filtering runs over ModelRepository.FindAllQuery as a subquery, so any conditions
            // that query applies still hold.
            String query = @"SELECT * from (" + ModelRepository.FindAllQuery + ") WHERE MaintenanceType = {0}";
            return await AsyncDb.Query<ScheduledMaintenanceTask>(query, maintenanceType);
        }

        public async Task<IEnumerable<ScheduledMaintenanceTask>> FindSchedulesByTask(IEnumerable<MaintenanceTask> tasks)
        {
            var ids = tasks.Select((t) => t.Id);
            // DISTINCT collapses schedules shared by several tasks. Tasks with no
            // ScheduledMaintenanceTaskId match nothing.
            String query = @"
        SELECT DISTINCT smt.*
        FROM ScheduledMaintenanceTask smt
        JOIN MaintenanceTask mt
          ON smt.Id = mt.ScheduledMaintenanceTaskId
        WHERE mt.Id in {0}";
            return await AsyncDb.Query<ScheduledMaintenanceTask>(query, ids);
        }

        public async Task<ScheduledMaintenanceTask> FindSyncSchedule()
        {
            var schedules = await FindSchedulesByMaintenanceType("sync_battery");
            // Returns null when no sync_battery schedule exists. With several, the query sets no
            // order, so which one comes first is not fixed.
            return schedules.FirstOrDefault();
        }

        public async Task<IEnumerable<EquipmentScheduledMaintenanceTaskRecord>> 
          FindEquipmentScheduleJoins(string scheduleId, IEnumerable<string> equipmentIds)
        {
            // Returns the existing join rows for one schedule, limited to the given equipment ids.
            var query = @"SELECT * FROM EquipmentScheduledMaintenanceTask WHERE ScheduledMaintenanceTaskId = {0} AND EquipmentId IN {1}";
            return await AsyncDb.Query<EquipmentScheduledMaintenanceTaskRecord>(query, scheduleId, equipmentIds);
        }
    }
}
