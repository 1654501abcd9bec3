/*
 * Builds the maintenance list for one maintenance type with a single SQL query over the Battery or
 * Charger table. The query returns one row per equipment item, with its latest completed event,
 * any in-progress event, any draft and its earliest-due open task, sorted by urgency. The two web
 * callbacks pick the table from the maintenance type and can narrow the rows by user filters and
 * by a list of ids. The main query's four placeholders all take the maintenance type, and any
 * further arguments follow at higher positions.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace PelsaRix
{
  [HasWebCallbacks]
  public class MaintenanceListRepository
  {
    FilterService filterService { get; }
    OrganizationHandlesRepository orgHandlesRepo { get; }

    public MaintenanceListRepository(OrganizationHandlesRepository orgHandlesRepo, FilterService filterService)
    {
      this.filterService = filterService;
      this.orgHandlesRepo = orgHandlesRepo;
    }

    /// <summary>
    /// Resolved on every access, so each query runs against whichever organization is current at
    /// call time.
    /// </summary>
    public IAsyncDb AsyncDb
    {
      get {
        var handles = orgHandlesRepo.FindCurrent();
        return handles.AsyncDb;
      }
    }

    // These two are columns that are included for 'Battery' table and 'Charger' table, respectively.
    string batteryColumnsQuery
    {
      // Battery rows add WateringSystem, VehicleClass and Ownership to the charger set. HasDraft
      // is 1 when a draft of this maintenance type was joined, else 0.
      get => $@"
          eq.Id as Id,
          eq.Identifier,
          eq.BarcodeString,
          COALESCE(current_me.State, 'unstarted') AS MaintenanceEventState,
          eq.Location,
          eq.SubLocation1,
          eq.SubLocation2,
          eq.Make,
          eq.ChargerType,
          mt.DueDate,
          last_me.MaintenanceTime as LastMaintainedTime,
          last_me.Id AS MaintenanceEventId,
          mt.Id AS MaintenanceTaskId,
          eq.WateringSystem,
          eq.VehicleClass,
          eq.Ownership,
          CASE WHEN d.State IS NOT NULL THEN 1 ELSE 0 END AS HasDraft";
    }

    string chargerColumnsQuery
    {
      get => $@"
        eq.Id as Id,
        eq.Identifier,
        eq.BarcodeString,
        COALESCE(current_me.State, 'unstarted') AS MaintenanceEventState,
        eq.Location,
        eq.SubLocation1,
        eq.SubLocation2,
        eq.Make,
        eq.ChargerType,
        mt.DueDate,
        last_me.MaintenanceTime as LastMaintainedTime,
        last_me.Id AS MaintenanceEventId,
        mt.Id AS MaintenanceTaskId,
        CASE WHEN d.State IS NOT NULL THEN 1 ELSE 0 END AS HasDraft";
    }

    /// <summary>
    /// Only the exact name "Battery" gets the battery columns. Any other table, Charger included,
    /// gets the charger columns.
    /// </summary>
    string GetColumnsForTable(string table) => table == "Battery" ? batteryColumnsQuery : chargerColumnsQuery;

    /// <summary>
    /// Rows sort first by state: in progress, then complete, then everything else. A draft's state
    /// takes precedence over the in-progress event. Next come items with an open task, then items
    /// maintained before, then items never maintained. Ties are broken by due date ascending, then
    /// most recent maintenance first, then identifier.
    /// </summary>
    string GetMainQuery(string table)
    {
      // last_me is joined with newer_me, and only rows with no newer completed event of the same
      // type are kept. This leaves the latest completed event, or none. For example, completed
      // events at 9:00 and 11:00 leave last_me at 11:00, because the 9:00 row has a newer match
      // and is dropped. mt with sooner_mt keeps the earliest-due incomplete task in the same way.
      // GROUP BY eq.Id keeps one row per item when ties remain.
      var query = $@"
				SELECT
            {GetColumnsForTable(table)}
				FROM {table} eq

				LEFT OUTER JOIN MaintenanceEvent last_me ON
				  eq.Id = last_me.EquipmentId AND
					last_me.State = 'complete' AND
				  last_me.MaintenanceType = {{0}}
				LEFT OUTER JOIN MaintenanceEvent newer_me ON
				  eq.Id = newer_me.EquipmentId AND
					newer_me.State = last_me.State AND
				  newer_me.MaintenanceType = last_me.MaintenanceType AND
				  newer_me.MaintenanceTime > last_me.MaintenanceTime

				LEFT OUTER JOIN MaintenanceEvent current_me ON
					current_me.MaintenanceType = {{1}} AND
					current_me.EquipmentId = eq.Id AND
					current_me.State = 'in_progress'

				LEFT OUTER JOIN Draft d ON
					eq.Id = d.EquipmentId AND
					d.MaintenanceType = {{2}}
				LEFT OUTER JOIN MaintenanceTask mt ON
				  eq.Id = mt.EquipmentId AND
				  mt.Completed = 0 AND
				  mt.MaintenanceType = {{3}}
				LEFT OUTER JOIN MaintenanceTask sooner_mt ON
				  eq.Id = sooner_mt.EquipmentId AND
				  sooner_mt.MaintenanceType = mt.MaintenanceType AND
				  sooner_mt.Completed = mt.Completed AND
				  sooner_mt.DueDate < mt.DueDate
				WHERE newer_me.Id IS NULL AND sooner_mt.Id IS NULL
				GROUP BY eq.Id
				ORDER BY
				  CASE
						WHEN COALESCE(d.State, current_me.State, 'unstarted') = 'in_progress' THEN 1
						WHEN COALESCE(d.State, current_me.State, 'unstarted') = 'complete' THEN 2
						else 3
					end,
				  CASE WHEN mt.DueDate IS NOT NULL THEN 1 WHEN last_me.Id IS NOT NULL THEN 2 ELSE 3 end,
				  mt.DueDate ASC,
				  last_me.MaintenanceTime DESC,
				  eq.Identifier
			";

      return query;
    }

    string GetFilterQuery(string table, FilterQuery filterQuery)
    {
      // With no filter text the main query is used unchanged. Otherwise the filter text follows
      // the wrapped query with OR HasDraft = 1 added, so items that have a draft are returned as
      // well.
      if (filterQuery.Query.Length > 0)
      {
        return $@"
          SELECT *
          FROM (
            {GetMainQuery(table)}
          ) {filterQuery.Query} OR HasDraft = 1
        ";
      }

      return GetMainQuery(table);
    }

    [WebCallback]
    public async Task<IEnumerable<MaintenanceListItem>> FindByMaintenanceTypeFiltered(string maintenanceType, IEnumerable<string> ids)
    {
      var handles = orgHandlesRepo.FindCurrent();
      var orgAsyncDb = handles.AsyncDb;

      // Only "clean_charger" reads the Charger table. Every other maintenance type, unknown ones
      // included, reads Battery.
      var table = (maintenanceType == "clean_charger" ? "Charger" : "Battery");

      string queryWithIds;
      IEnumerable<MaintenanceListItem> result;
      FilterQuery filterQuery = await filterService.BuildFilterQuery(table.ToLower());

      // An empty id list puts no limit on ids. Otherwise ids binds to {5}, after the four
      // maintenance-type arguments at {0}–{3} and the filter arguments at {4}.
      if (ids.Count() > 0) {
        queryWithIds = $@"
          SELECT *
          FROM (
            {GetFilterQuery(table, filterQuery)}
          ) WHERE Id IN {{5}}
        ";

        result = await AsyncDb.Query<MaintenanceListItem>(queryWithIds, maintenanceType, maintenanceType, maintenanceType, maintenanceType, filterQuery.Args, ids);
      }
      else {
        string filteredQuery = GetFilterQuery(table, filterQuery);
        result = await AsyncDb.Query<MaintenanceListItem>(filteredQuery, maintenanceType, maintenanceType, maintenanceType, maintenanceType, filterQuery.Args);
      }

      return result;
    }

    [WebCallback]
    public async Task<IEnumerable<MaintenanceListItem>> FindByMaintenanceType(string maintenanceType, IEnumerable<string> ids)
    {
      var handles = orgHandlesRepo.FindCurrent();
      var orgAsyncDb = handles.AsyncDb;

      var table = (maintenanceType == "clean_charger" ? "Charger" : "Battery");
      string queryWithIds;
      IEnumerable<MaintenanceListItem> result;

      // Same as the filtered variant but with no filter arguments, so here ids binds to {4}.
      if (ids.Count() > 0)
      {
        queryWithIds = $@"
          SELECT *
          FROM (
            {GetMainQuery(table)}
          ) WHERE Id IN {{4}}
        ";

        result = await AsyncDb.Query<MaintenanceListItem>(queryWithIds, maintenanceType, maintenanceType, maintenanceType, maintenanceType, ids);
      }
      else {
        string mainQuery = GetMainQuery(table);
        result = await AsyncDb.Query<MaintenanceListItem>(mainQuery, maintenanceType, maintenanceType, maintenanceType, maintenanceType);
      }

      return result;
    }
  }
}
