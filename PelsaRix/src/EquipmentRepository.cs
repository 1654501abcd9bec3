/*
 * Shared base for equipment repositories. FindAllQuery lists the type's equipment table joined to
 * battery status and battery tracker rows. The web callbacks wrap that query in an outer SELECT to
 * narrow it by the user's filters or by one field's values. Table names come from the current
 * organization's database handle, so results follow whichever organization is current when the
 * call runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PelsaRix
{
  public abstract class EquipmentRepository<T> : ModelRepository<T> where T : IEquipmentRecord, new()
  {
    protected FilterService FilterService { get; private set; }

    public EquipmentRepository(ILogPrinter logger, AppStateHolder appStateHolder, OrganizationHandlesRepository orgHandles, SimpleInjector.Container container, FilterService filter)
      : base(logger, appStateHolder, orgHandles, container)
    {
      this.FilterService = filter;
    }

    [WebCallback]
    public async Task<IEnumerable<T>> FindAllFiltered() {
      var asyncDb = AsyncDb;
      var table = asyncDb.GetTableName<T>();
      // The filter service is keyed by the lower-cased table name. Its query text is placed after
      // the wrapped subquery, and its Args are bound as the query arguments.
      FilterQuery filterQuery = await FilterService.BuildFilterQuery(table.ToLower());

      string filteredQuery = $@"
        SELECT *
        FROM (
          {FindAllQuery}
        ) {filterQuery.Query}
      ";

      return await AsyncDb.Query<T>(filteredQuery, filterQuery.Args);
    }

    [WebCallback]
    public async Task<IEnumerable<T>> FindBy(string field, IEnumerable<string> values)
    {
      // The field name goes into the SQL text instead of being bound. Anything that is not a plain
      // identifier (letters, digits and underscore, not starting with a digit) returns an empty
      // result without running a query. For example, "Make" passes and "Make;--" does not.
      if (field == null || !Regex.IsMatch(field, "^[A-Za-z_][A-Za-z0-9_]*$"))
        return Enumerable.Empty<T>();

      // The doubled braces leave a literal {0} placeholder in the SQL, and the values collection
      // is bound to it.
      return await AsyncDb.Query<T>($@"
				SELECT *
				FROM (
					{FindAllQuery}
				) WHERE {field.ToUpper()} IN {{0}}
			", values);
    }

    [WebCallback]
    public override string FindAllQuery
    {
      get {
        var orgAsyncDb = OrganizationHandlesRepository.FindCurrent().AsyncDb;
        var tableName = orgAsyncDb.GetTableName<T>();

        // The left joins can give several rows for one equipment record when it has several status
        // or tracker rows. GROUP BY b.Id reduces these to one row per record, sorted by
        // Identifier.
        return $@"
	        SELECT
	          b.*,
            bs.Id as BatteryStatusId,
            bm.Id as BatteryTrackerId,
	          bm.Serial as BatteryTrackerSerial
	        FROM {tableName} b
          LEFT OUTER JOIN BatteryStatus bs
            ON b.Id = bs.BatteryId
          LEFT OUTER JOIN BatteryTracker bm
            ON b.Id = bm.BatteryId
	        GROUP BY b.Id
	        ORDER BY b.Identifier
	      ";
      }
    }
  }
}
