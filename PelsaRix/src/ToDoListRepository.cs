/*
 * Builds the to-do list for the current organization from two grouped SQL queries: open
 * maintenance tasks grouped by due date and type, and in-progress maintenance events grouped by
 * type. Each query can be narrowed by a fragment from the filter service. The two callbacks
 * concatenate the results with event rows ahead of task rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SQLite;
using System.Linq.Expressions;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class ToDoListRepository
  {
    private OrganizationHandlesRepository orgHandlesRepo { get; set; }
    private FilterService filterService { get; set; }

    public ToDoListRepository(OrganizationHandlesRepository orgHandlesRepo, FilterService filterService)
    {
      this.orgHandlesRepo = orgHandlesRepo;
      this.filterService = filterService;
    }

    /// <summary>
    /// Resolved from the current organization on each access, so queries run against whichever
    /// organization is current at that moment.
    /// </summary>
    public IAsyncDb AsyncDb
    {
      get
      {
        return orgHandlesRepo.FindCurrent().AsyncDb;
      }
    }

    [WebCallback]
    public async Task<IEnumerable<ToDoListEntry>> FindAllFiltered()
    {
      var tasks = await FindTasks(true);
      return (await FindInProgressEvents(true)).Concat(tasks);
    }

    [WebCallback]
    public async Task<IEnumerable<ToDoListEntry>> Find()
    {
      var tasks = await FindTasks(false);
      return (await FindInProgressEvents(false)).Concat(tasks);
    }

    /// <summary>
    /// Covers only tasks with Completed = 0 that join to an equipment row.
    /// </summary>
    public async Task<IEnumerable<ToDoListEntry>> FindTasks(bool filtered = false)
    {
      DateTime now = DateTime.Now;
      // Start of today in local time, as ticks. For example, if it is now 14:30, the cutoff is
      // 00:00 today, so a task due yesterday evening gets HasWarning 1 while a task due at 09:00
      // today does not.
      var cutoffTime = new DateTime(now.Year, now.Month, now.Day).Ticks;
      // Without filtering, the fragment is empty and there are no extra arguments, so only the
      // join condition applies.
      var filterQuery = new FilterQuery() { Query = "", Args = new List<object>() };
      if (filtered)
      {
        filterQuery = await filterService.BuildFilterQuery("todo");
      }

      // The doubled braces escape interpolation, so the literal text {0} reaches AsyncDb.Query
      // together with cutoffTime. The filter fragment is spliced in right after the join
      // condition. Within a group, Identifier is set only when one distinct piece of equipment is
      // involved, and LocationDesc becomes 'Multiple' when locations differ. GROUP_CONCAT is not
      // distinct, so equipment with two open tasks in one group appears twice in
      // EquipmentIdsString.
      string query = $@"
        SELECT
          MaintenanceType,
          EquipmentCount,
          DueDate,
          'task' AS ObjectType,
          Identifier,
          LocationDesc,
          SubLocation1Desc,
          SubLocation2Desc,
          EquipmentIdsString,
          DueDate < {{0}} AS HasWarning
        FROM (
          SELECT
            mt.*,
            COUNT(DISTINCT mt.EquipmentId) AS EquipmentCount,
            case when COUNT(DISTINCT mt.EquipmentId) = 1 then eq.Identifier end AS Identifier,
            case when COUNT(DISTINCT eq.Location) > 1 then 'Multiple' else eq.Location end AS LocationDesc,
            case when COUNT(DISTINCT eq.SubLocation1) = 1 then eq.SubLocation1 end AS SubLocation1Desc,
            case when COUNT(DISTINCT eq.SubLocation2) = 1 then eq.SubLocation2 end AS SubLocation2Desc,
            GROUP_CONCAT(eq.Id) As EquipmentIdsString
          FROM MaintenanceTask mt
          INNER JOIN Equipment eq ON
            mt.EquipmentId = eq.Id AND
            mt.Completed = 0
          {filterQuery.Query}
          GROUP BY mt.DueDate, mt.MaintenanceType
        )
        GROUP BY DueDate, MaintenanceType
        ORDER BY DueDate, MaintenanceType
        ";

      return await AsyncDb.Query<ToDoListEntry>(query, cutoffTime, filterQuery.Args);
    }

    /// <summary>
    /// Unlike FindTasks, this query has no due-date grouping and no HasWarning column, so only the
    /// filter arguments are passed to it.
    /// </summary>
    public async Task<IEnumerable<ToDoListEntry>> FindInProgressEvents(bool filtered = false)
    {
      var filterQuery = new FilterQuery() { Query = "", Args = new List<object>() };

      if (filtered)
      {
        filterQuery = await filterService.BuildFilterQuery("todo");
      }

      string query = $@"
        SELECT
          MaintenanceType,
          'event' AS ObjectType,
          EquipmentCount,
          Identifier,
          LocationDesc,
          SubLocation1Desc,
          SubLocation2Desc,
          EquipmentIdsString
        FROM (
          SELECT
            me.*,
            COUNT(DISTINCT me.EquipmentId) AS EquipmentCount,
            CASE WHEN COUNT(DISTINCT me.EquipmentId) = 1 THEN eq.Identifier END AS Identifier,
            CASE WHEN COUNT(DISTINCT eq.Location) > 1 THEN 'Multiple' else eq.Location END AS LocationDesc,
            CASE WHEN COUNT(DISTINCT eq.SubLocation1) = 1 THEN eq.SubLocation1 END AS SubLocation1Desc,
            CASE WHEN COUNT(DISTINCT eq.SubLocation2) = 1 THEN eq.SubLocation2 END AS SubLocation2Desc,
            GROUP_CONCAT(eq.Id) AS EquipmentIdsString
          FROM MaintenanceEvent me
          INNER JOIN Equipment eq ON
            me.EquipmentId = eq.Id AND
            me.State = 'in_progress'
          {filterQuery.Query}
          GROUP BY me.MaintenanceType
        )
        GROUP BY MaintenanceType
        ORDER BY MaintenanceType
      ";

      return await AsyncDb.Query<ToDoListEntry>(query, filterQuery.Args);
    }
  }
}
