/*
 * Clears or lists locally stored exceptions, reading through AsyncDb directly.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelsaRix
{
    public class OrgLocalExceptionRepository : OrgModelRepository<LocalException>
    {
        public OrgLocalExceptionRepository(
            OrganizationHandlesRepository orgHandles,
            ILogPrinter logger,
            LocalExceptionRepository localExceptionRepo
        ) : base(orgHandles, logger, localExceptionRepo) { }

        public async Task<bool> DeleteAll()
        {
            // Runs the DELETE through Query. The method returns true once the await completes, and
            // any database error propagates as an exception.
            await AsyncDb.Query<LocalException>("DELETE FROM LocalException");
            return true;
        }

        public async Task<IEnumerable<LocalException>> FindAllForBattery(string batteryId)
        {
            // Inside the interpolated string, {{ gives {, {0} inserts the number 0, and }} gives
            // }, so q ends with the placeholder {0} that batteryId fills.
            string q = $"SELECT * FROM LocalException WHERE BatteryId = {{{0}}}";
            return await AsyncDb.Query<LocalException>(q, batteryId);
        }
    }
}
