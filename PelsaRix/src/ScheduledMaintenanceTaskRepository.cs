/*
 * Serves scheduled maintenance tasks from the local database, and several of its methods carry the
 * web callback attribute. Its list query joins open tasks and equipment links so that each
 * schedule row carries comma-joined equipment ids, a resource type and open task ids, which the
 * model then splits. Conflict checks and a summary list run SQL directly. Join lookups, deletions,
 * sync schedule lookup and has-many updates go to the current organization's repository cast to
 * OrgScheduledMaintenanceTaskRepository.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using XLabs.Ioc;
using SimpleInjector;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class ScheduledMaintenanceTaskRepository : ModelRepository<ScheduledMaintenanceTask>
  {
    public ScheduledMaintenanceTaskRepository(
      ILogPrinter printer, AppStateHolder appStateHolder,
      Container container, OrganizationHandlesRepository orgHandles) :
      base(printer, appStateHolder, orgHandles, container)
    { }

    /// <summary>
    /// GROUP BY smt.Id collapses the outer joins to one row per schedule. DISTINCT inside
    /// GROUP_CONCAT removes the repeats the two joins multiply, so 2 open tasks and 3 equipment
    /// links give 6 joined rows but 3 equipment ids and 2 task ids. e.ResourceType comes from one
    /// of the joined equipment rows, and a schedule with no links gets null strings.
    /// </summary>
    public override string FindAllQuery {
      get {
        return @"
          SELECT
            smt.*,
            e.ResourceType,
            GROUP_CONCAT(DISTINCT bsmt.EquipmentId) AS EquipmentIdsString,
            GROUP_CONCAT(DISTINCT mt.Id) AS MaintenanceTaskIdsString
          FROM ScheduledMaintenanceTask smt
          LEFT OUTER JOIN MaintenanceTask mt
            ON mt.ScheduledMaintenanceTaskId = smt.Id
            AND mt.completed = 0
          LEFT OUTER JOIN EquipmentScheduledMaintenanceTask bsmt
            ON bsmt.ScheduledMaintenanceTaskId = smt.Id
          LEFT OUTER JOIN Equipment e ON bsmt.EquipmentId = e.Id
          GROUP BY smt.Id
        ";
      }
    }

    /// <summary>
    /// Reuses the wrapper from the previous call by swapping its Content, and allocates only when
    /// lastWrapper is null. A lastWrapper of any other type makes the cast throw.
    /// </summary>
    public override object WrapRecordForWriting(ScheduledMaintenanceTask o, object lastWrapper)
    {
      if(lastWrapper == null) {
        return new ScheduledMaintenanceTaskRecord.WriteWrapper(){ Content = o };
      }
      var w = (ScheduledMaintenanceTaskRecord.WriteWrapper)lastWrapper;
      w.Content = o;
      return w;
    }

    [WebCallback]
    public async Task<IEnumerable<ScheduleListItem>> FindMaster()
    {
      // The self-join on older_mt keeps only the earliest-due open task, because any row that has
      // an older open task is removed by older_mt.Id IS NULL. Schedules without open tasks remain
      // with a null NextDueDate. Location texts become a 'Multiple ...' label when linked
      // equipment differ, and Identifier is filled only when exactly one item is linked.
      return await AsyncDb.Query<ScheduleListItem>(@"
        SELECT
          s.Id,
          s.MaintenanceType,
          s.Name,
          COUNT(DISTINCT bsmt.EquipmentId) AS EquipmentCount,
          CASE WHEN COUNT(DISTINCT bsmt.EquipmentId) = 1 THEN e.Identifier END As Identifier,
          CASE WHEN COUNT(DISTINCT e.Location) > 1 THEN 'Multiple Locations' ELSE e.Location END AS LocationDesc,
          CASE WHEN COUNT(DISTINCT e.SubLocation1) > 1 THEN 'Multiple Sublocations' ELSE e.SubLocation1 END AS SubLocation1Desc,
          CASE WHEN COUNT(DISTINCT e.SubLocation2) > 1 THEN 'Multiple Sublocations' ELSE e.SubLocation2 END AS SubLocation2Desc,
          mt.DueDate AS NextDueDate
        FROM ScheduledMaintenanceTask s
        LEFT OUTER JOIN MaintenanceTask mt ON
          mt.ScheduledMaintenanceTaskId = s.Id AND
          mt.completed = 0
        LEFT OUTER JOIN MaintenanceTask older_mt ON
          older_mt.ScheduledMaintenanceTaskId = s.Id AND
          older_mt.DueDate < mt.DueDate AND
          older_mt.completed = 0
        LEFT OUTER JOIN EquipmentScheduledMaintenanceTask bsmt ON bsmt.ScheduledMaintenanceTaskId = s.Id
        LEFT OUTER JOIN Equipment e ON bsmt.EquipmentId = e.Id
        WHERE older_mt.Id IS NULL
        GROUP BY s.Id
        ORDER BY mt.DueDate
      ");
    }

    [WebCallback]
    public async Task<IEnumerable<Battery>> CheckForBatteryConflicts(string[] equipmentIds, string maintenanceType)
    {
      // Returns batteries among the given ids that are already linked to a recurring schedule of
      // the same maintenance type. A battery on several matching schedules appears once per
      // schedule.
      return await AsyncDb.Query<Battery>(@"
        select b.*
        FROM Battery b
        INNER JOIN EquipmentScheduledMaintenanceTask bsmt ON b.Id = bsmt.EquipmentId
        INNER JOIN ScheduledMaintenanceTask smt ON smt.Id = bsmt.ScheduledMaintenanceTaskId
        WHERE smt.MaintenanceType = {0} AND smt.Recurring = 1 AND b.Id IN {1};
      ", maintenanceType, equipmentIds);
    }

    [WebCallback]
    public async Task<IEnumerable<Charger>> CheckForChargerConflicts(string[] equipmentIds, string maintenanceType)
    {
      // Performs the same check against the charger table.
      return await AsyncDb.Query<Charger>(@"
        select c.*
        FROM Charger c
        INNER JOIN EquipmentScheduledMaintenanceTask csmt ON c.Id = csmt.EquipmentId
        INNER JOIN ScheduledMaintenanceTask smt ON smt.Id = csmt.ScheduledMaintenanceTaskId
        WHERE smt.MaintenanceType = {0} AND smt.Recurring = 1 AND c.Id IN {1};
      ", maintenanceType, equipmentIds);
    }

    public Task<IEnumerable<EquipmentScheduledMaintenanceTaskRecord>> FindEquipmentScheduleJoins(string scheduleId, IEnumerable<string> equipmentIds)
    {
      // The cast throws InvalidCastException if the current organization repository is a different
      // type, and every delegating method below shares this.
      return ((OrgScheduledMaintenanceTaskRepository)CurrentOrgModelRepository).FindEquipmentScheduleJoins(scheduleId, equipmentIds);
    }

    [WebCallback]
    public Task<IEnumerable<MaintenanceTask>> FindCompletedTasksInSchedule(ScheduledMaintenanceTask schedule)
    {
      return ((OrgScheduledMaintenanceTaskRepository)CurrentOrgModelRepository).FindCompletedTasksInSchedule(schedule);
    }

    public Task<IEnumerable<ScheduledMaintenanceTask>> FindConflictingSchedules(IEnumerable<string> equipmentIds, string scheduleId, string maintenanceType)
    {
      return ((OrgScheduledMaintenanceTaskRepository)CurrentOrgModelRepository).FindConflictingSchedules(equipmentIds, scheduleId, maintenanceType);
    }

    public Task DeleteEquipmentScheduleJoins(IEnumerable<EquipmentScheduledMaintenanceTaskRecord> joins)
    {
      return ((OrgScheduledMaintenanceTaskRepository)CurrentOrgModelRepository).DeleteEquipmentScheduleJoins(joins);
    }

    public Task<ScheduledMaintenanceTask> FindSyncSchedule()
    {
      return ((OrgScheduledMaintenanceTaskRepository)CurrentOrgModelRepository).FindSyncSchedule();
    }

    public async Task UpdateHasManyAttributes(Dictionary<string, IEnumerable<string>> scheduleEquipmentMapping)
    {
      await ((OrgScheduledMaintenanceTaskRepository)CurrentOrgModelRepository).UpdateHasManyAttributes(scheduleEquipmentMapping);
    }
  }
}
