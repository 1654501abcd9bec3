/*
 * Answers web callbacks about battery readings by running SQL through AsyncDb. Each filtered query
 * wraps FindAllQuery as a subquery, so results stay in ascending TakenAt order. Critical readings
 * fall into unseen (Seen null or 0) and seen sets. The wrapper methods join those sets with
 * batteries from the current organization's battery repository to get a readable identifier.
 * WrapRecordForWriting feeds the base repository the write-only wrapper type declared beside the
 * record.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;


namespace PelsaRix {
    [HasWebCallbacks]
    public class BatteryReadingRepository : ModelRepository<BatteryReading> {
        /// <summary>
        /// The battery repository is looked up again on each access through the current
        /// organization handle. It therefore follows whichever organization is current when the
        /// call runs.
        /// </summary>
        OrgBatteryRepository batteryRepo { get { return ((OrgModelRepositories)OrganizationHandlesRepository.FindCurrent().ModelRepositories).BatteryRepository; } }

        public BatteryReadingRepository(ILogPrinter printer, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles) : base(printer, appStateHolder, orgHandles, container) { }

        [WebCallback]
        public async Task<IEnumerable<BatteryReading>> ForBattery(string batteryId) {
            var query = "SELECT * FROM ("+FindAllQuery+") WHERE BatteryId IN {0}";
            // The id goes in as a one-element list, so "IN {0}" expands to "IN (?)".
            return await AsyncDb.Query<BatteryReading>(query, new[] { batteryId });

        }
        public override string FindAllQuery {
            get { return "SELECT * FROM BatteryReading ORDER BY TakenAt ASC"; }
        }

        [WebCallback]
        public async Task<IEnumerable<BatteryReading>> UnseenCriticalReadings() {
            // SQLite stores booleans as integers, so Critical > 0 means true. Seen IS NULL is
            // tested separately because Seen = 0 is not true for a NULL value in SQL.
            var query = "SELECT * FROM ("+FindAllQuery+") WHERE Critical > 0 AND (Seen IS NULL OR Seen = 0)";
            return await AsyncDb.Query<BatteryReading>(query);
        }
        [WebCallback]
        public async Task<IEnumerable<BatteryReading>> SeenCriticalReadings() {
            // This is the exact complement of the unseen filter, so every critical reading appears
            // in one of the two queries and never in both.
            var query = "SELECT * FROM ("+FindAllQuery+") WHERE Critical > 0 AND (Seen IS NOT NULL AND Seen != 0)";
            return await AsyncDb.Query<BatteryReading>(query);
        }
        [WebCallback]
        public async Task<IEnumerable<BatteryExceptionWrapper>> UnseenCriticalReadingWrappers() {
            var readings = await UnseenCriticalReadings();
            // All batteries are fetched in a single batch for the readings' ids, and duplicate ids
            // are passed through as they are.
            var batteries = await batteryRepo.FindAllById(readings.Select(r => r.BatteryId));

            // Each unseen reading yields one wrapper, and its description is the raw type code. A
            // reading whose battery is not found still appears, under "Unknown Battery".
            return readings.Select(r => new BatteryExceptionWrapper {
                batteryIdentifier = batteries.FirstOrDefault(b => b.Id == r.BatteryId)?.Identifier ?? "Unknown Battery",
                batteryId = r.BatteryId,
                exceptionId = r.Id,
                description = r.ReadingType,
                timestamp = r.TakenAt
            });

        }
        [WebCallback]
        public async Task<IEnumerable<BatteryExceptionCount>> SeenCriticalReadingWrappers() {
            var readings = await SeenCriticalReadings();
            var batteries = await batteryRepo.FindAllById(readings.Select(r => r.BatteryId));

            // Seen readings are grouped per battery. For example, readings for battery A at 09:00
            // and 11:00 give Count 2 and LastObservedAt 11:00. A group is never empty, so Last()
            // cannot throw.
            return readings.GroupBy(r => r.BatteryId).Select(group => {
                var sortedTakenAts = from reading in @group
                                     orderby reading.TakenAt ascending
                                         select reading;
                var latestTakenAt = sortedTakenAts.Last();
                return new BatteryExceptionCount {
                    BatteryIdentifier = batteries.FirstOrDefault(b => b.Id == group.Key)?.Identifier ?? "Unknown Battery",
                    BatteryId = group.Key,
                    Count = group.Count(),
                    LastObservedAt = latestTakenAt.TakenAt
                };
            });
        }

        [WebCallback]
        public async Task<int> UnseenCriticalReadingCountForBattery(String batteryId) {
            // Here the id is passed directly for "= {0}", not as a one-element list as in
            // ForBattery.
            var query = "SELECT * FROM ("+FindAllQuery+") WHERE Critical > 0 AND (Seen IS NULL OR Seen = 0) AND BatteryId = {0}";
            // Every matching row is loaded and counted in memory; SQL does not do the counting.
            return (await AsyncDb.Query<BatteryReading>(query, batteryId)).Count();
        }

        [WebCallback]
        public async Task<int> UnseenCriticalReadingCount() {
            return (await UnseenCriticalReadings()).Count();
        }

        /// <summary>
        /// A non-null lastWrapper must be a WriteWrapper, or the cast throws. The same instance
        /// comes back with new Content, so a caller must finish writing one record before wrapping
        /// the next.
        /// </summary>
        public override object WrapRecordForWriting(BatteryReading o, object lastWrapper) {
            if(lastWrapper == null) {
                return new BatteryReadingRecord.WriteWrapper { Content = o };
            } else {
                var wrapper = (BatteryReadingRecord.WriteWrapper) lastWrapper;
                wrapper.Content = o;
                return wrapper;
            }
        }
    }
}
