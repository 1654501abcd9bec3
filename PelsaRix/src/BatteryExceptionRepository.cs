/*
 * Reads battery exceptions for display by combining two SQLite tables, BatteryException and
 * LocalException. Local rows are converted to BatteryException and replace remote rows with the
 * same Id. Queries are nested SELECTs around a table name or FindAllQuery. Tripled braces in the
 * format strings yield literal {0}-style placeholders, whose values are passed to AsyncDb.Query as
 * an object array. FindVisible feeds the count, has-any and per-battery count methods.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace PelsaRix {
    [HasWebCallbacks]
    public class BatteryExceptionRepository : ModelRepository<BatteryException>, IBatteryExceptionRepository {
        /// <summary>
        /// Resolved from whichever organization is current on every access, so no organization is
        /// held by this repository.
        /// </summary>
        OrgBatteryRepository batteryRepo => ((OrgModelRepositories)OrganizationHandlesRepository.FindCurrent().ModelRepositories).BatteryRepository;
        OrgLocalExceptionRepository localExceptionRepo => ((OrgModelRepositories)OrganizationHandlesRepository.FindCurrent().ModelRepositories).LocalExceptionRepository;

        public BatteryExceptionRepository(ILogPrinter logger, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles) : base(logger, appStateHolder, orgHandles, container) { }

        public override string FindAllQuery => "SELECT * FROM BatteryException";

        public string FindExceptionsQuery(string databaseTable) {
            // States go into the SQL as their integer values. Resolved passes this filter but
            // MergeExceptions drops it later, so FindVisible never returns Resolved exceptions.
            var visibleExceptionStates = string.Format("{0}, {1}, {2}", (int)BatteryExceptionState.Ongoing, (int)BatteryExceptionState.Occurred, (int)BatteryExceptionState.Resolved);
            return string.Format("SELECT * FROM ({0}) WHERE State IN ({1})", databaseTable, visibleExceptionStates);
        }

        [WebCallback]
        public async Task<IEnumerable<BatteryException>> FindVisible() {
            IEnumerable<BatteryException> remotelyGeneratedExceptions = await AsyncDb.Query<BatteryException>(FindExceptionsQuery("BatteryException"));
            IEnumerable<LocalException> locallyGeneratedExceptions = await AsyncDb.Query<LocalException>(FindExceptionsQuery("LocalException"));
            return MergeExceptions(remotelyGeneratedExceptions, locallyGeneratedExceptions);
        }
        
        /// <summary>
        /// Loads and merges every visible exception just to count them.
        /// </summary>
        public async Task<bool> HasVisibleExceptions() {
            var count = await GetVisibleCount();
            return count > 0;
        }

        public async Task<int> GetVisibleCount() {
            var exceptions = await FindVisible();
            return exceptions.Count();
        }

        public IEnumerable<BatteryException> MergeExceptions(IEnumerable<BatteryException> remoteExceptions, IEnumerable<LocalException> localExceptions) {
            var visibleExceptionStates = new BatteryExceptionState[] { BatteryExceptionState.Ongoing, BatteryExceptionState.Occurred };
            IEnumerable<string> locallyGeneratedExceptionIds = localExceptions.Select(e => e.Id);
            // Remote rows whose Id also appears locally are dropped so the local copy wins. For
            // example, remote A and B plus local B give remote A and local B.
            List<BatteryException> merged = remoteExceptions.Where(e => !locallyGeneratedExceptionIds.Contains(e.Id)).ToList();
            merged.AddRange(localExceptions.Select(e => (BatteryException)e));
            // Only Ongoing and Occurred survive, ordered newest LastObservedAt first.
            IEnumerable<BatteryException> visibleExceptions = merged.Where(e => visibleExceptionStates.Contains(e.State));
            return visibleExceptions.OrderByDescending(e => e.LastObservedAt);
        }

        [WebCallback]
        public async Task<IEnumerable<BatteryException>> VisibleForBattery(string batteryId) {
            string visibleQueryRemoteException = FindExceptionsQuery("BatteryException");
            string visibleQueryLocalException = FindExceptionsQuery("LocalException");
            // "{{{1}}}" with argument 0 formats to the literal "{0}", which is filled from the
            // object array passed with the query.
            string remoteQuery = string.Format("SELECT * FROM ({0}) WHERE BatteryId = {{{1}}}", visibleQueryRemoteException, 0);
            IEnumerable<BatteryException> remotelyGeneratedExceptions = await AsyncDb.Query<BatteryException>(remoteQuery, new object[] { batteryId });
            string localQuery = string.Format("SELECT * FROM ({0}) WHERE BatteryId = {{{1}}}", visibleQueryLocalException, 0);
            IEnumerable<LocalException> locallyGeneratedExceptions = await AsyncDb.Query<LocalException>(localQuery, new object[] { batteryId });
            IEnumerable<BatteryException> merged = MergeExceptions(remotelyGeneratedExceptions, locallyGeneratedExceptions);
            // Re-sorted by state through ExceptionOngoingSorter, then by LastObservedAt, and
            // capped at 50 entries.
            return merged
                .OrderByDescending(i => i.State, new ExceptionOngoingSorter())
                .ThenByDescending(i => i.LastObservedAt)
                .Take(50);
        }

        [WebCallback]
        public async Task<IEnumerable<BatteryExceptionCount>> VisibleExceptionCounts() {
            var exceptions = await FindVisible();
            // One lookup covers every battery with a visible exception, instead of one lookup per
            // group.
            IEnumerable<Battery> batteries = await batteryRepo.FindAllById(exceptions.Select(e => e.BatteryId));

            // One count per battery, with LastObservedAt taken from the group's latest exception.
            // Groups whose battery is not found, or has no Identifier, are left out. The result is
            // lazy, so grouping runs when the caller enumerates it.
            var exceptionCounts = exceptions
                .GroupBy(e => e.BatteryId, e => e)
                .Select(group => {
                    BatteryException last = group.OrderBy(e => e.LastObservedAt).Last();
                    return new BatteryExceptionCount() {
                        BatteryIdentifier = batteries.FirstOrDefault(b => b.Id == group.Key)?.Identifier,
                        BatteryId = group.Key,
                        Count = group.Count(),
                        LastObservedAt = last.LastObservedAt
                    };
                })
                .Where(count => count.BatteryIdentifier != null);
            return exceptionCounts;
        }

        public async Task<BatteryException> GetAppendableExceptionForType(string exceptionType, string batteryId) {
            object[] appendableStates = new object[] { BatteryExceptionState.Ongoing, BatteryExceptionState.Pending };
            // Searches the whole remote table, not just visible rows. LIKE with exceptionType plus
            // "%" is a prefix match, so "AVG_BATTERY_VOLTAGE" finds "AVG_BATTERY_VOLTAGE_HIGH";
            // only Ongoing or Pending rows qualify.
            var query = string.Format("SELECT * FROM ({0}) WHERE BatteryId = {{{1}}} AND ExceptionType LIKE {{{2}}} AND State IN {{{3}}}", FindAllQuery, 0, 1, 2);
            var remotelyGenerated = await AsyncDb.Query<BatteryException>(query, new object[] { batteryId, exceptionType + "%", appendableStates });
            // The first row in query order, or null when nothing matches.
            return remotelyGenerated.FirstOrDefault();
        }
    }
}
