/*
 * Adds battery-specific queries to the generic equipment repository. Each query wraps the base
 * FindAllQuery as a subquery and filters on the battery's tracker id. The methods that return ids
 * reuse the ones that return records. WrapRecordForWriting reuses one write wrapper across
 * successive records instead of allocating a new one each time.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PelsaRix
{
    using System.Linq;
    using SimpleInjector;

    [HasWebCallbacks]
    public class BatteryRepository : EquipmentRepository<Battery>
    {

        public BatteryRepository(ILogPrinter printer, AppStateHolder appStateHolder, Container container,
            FilterService filter, OrganizationHandlesRepository orgHandles)
            : base(printer, appStateHolder, orgHandles, container, filter)
        {

        }

        [WebCallback]
        public async Task<IEnumerable<Battery>> BatteriesWithTrackers()
        {
            // The base query is nested as a derived table, so this filter applies on top of its
            // result.
            const string queryFormat = "SELECT * FROM ({0}) WHERE BatteryTrackerId IS NOT NULL";
            var query = string.Format(queryFormat, FindAllQuery);
            return await AsyncDb.Query<Battery>(query);
        }

        [WebCallback]
        public async Task<IEnumerable<string>> BatteryIdsWithTrackers()
        {
            var batteries = await BatteriesWithTrackers();
            return batteries.Select(b => b.Id);
        }

        [WebCallback]
        public async Task<IEnumerable<string>> BatteryIdsByTrackerIds(IEnumerable<string> trackerIds)
        {
            var batteries = await FindManyByTrackerId(trackerIds);

            return batteries.Select(b => b.Id);
        }

        [WebCallback]
        public async Task<IEnumerable<Battery>> FindManyByTrackerId(IEnumerable<string> trackerIds)
        {
            // The doubled braces survive string.Format as a literal {0}, which is left as a
            // placeholder for AsyncDb.Query, the call that receives trackerIds.
            const string queryFormat = "SELECT * from ({0}) WHERE BatteryTrackerId IN {{0}}";
            var query = string.Format(queryFormat, FindAllQuery);

            return await AsyncDb.Query<Battery>(query, trackerIds);
        }

        public override object WrapRecordForWriting(Battery o, object lastWrapper)
        {
            if (lastWrapper == null)
            {
                return new BatteryRecord.WriteWrapper
                {
                    Content = o
                };
            }
            else
            {
                // The cast expects lastWrapper to come from an earlier call to this method; any
                // other type throws InvalidCastException.
                var lastRecord = (BatteryRecord.WriteWrapper)lastWrapper;
                lastRecord.Content = o;

                return lastRecord;
            }
        }
    }
}
