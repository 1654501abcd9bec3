/*
 * Storage for battery exceptions kept in the SQLite table named LocalException. The repository
 * runs nested-SELECT queries against that table. LocalExceptionRecord defines the columns, with
 * State kept as an int. LocalException exposes that int as a BatteryExceptionState and converts
 * into BatteryException, so BatteryExceptionRepository can merge local and remote rows.
 * WriteWrapper presents an existing record under the same table name through forwarding
 * properties.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using SQLite;

namespace PelsaRix {
    public class LocalExceptionRepository : ModelRepository<LocalException>, ILocalExceptionRepository {
        public LocalExceptionRepository(ILogPrinter logger, AppStateHolder appStateHolder, SimpleInjector.Container container, OrganizationHandlesRepository orgHandles) : base(logger, appStateHolder, orgHandles, container) { }

        public override string FindAllQuery => "SELECT * FROM LocalException";

        public async Task<IEnumerable<LocalException>> FindAllForBattery(string batteryId) {
            // "{{{1}}}" with argument 0 becomes the literal placeholder "{0}", bound to batteryId.
            var whereClause = string.Format("SELECT * FROM ({0}) WHERE BatteryId = {{{1}}}", FindAllQuery, 0);
            var all = await AsyncDb.Query<LocalException>(whereClause, new object[] { batteryId });
            return all;
        }

        /// <summary>
        /// Removes local exceptions for every battery, not just one. The result is true whenever
        /// Execute completes; failures surface from the awaited call instead.
        /// </summary>
        public async Task<bool> DeleteAll() {
            await AsyncDb.Execute("DELETE FROM LocalException");
            return true;
        }

        /// <summary>
        /// Same prefix match and Ongoing or Pending filter as the remote repository, applied to
        /// local rows. Returns null when nothing matches.
        /// </summary>
        public async Task<LocalException> GetAppendableExceptionForType(string exceptionType, string batteryId) {
            object[] appendableStates = new object[] { BatteryExceptionState.Ongoing, BatteryExceptionState.Pending };
            var query = string.Format("SELECT * FROM ({0}) WHERE BatteryId = {{{1}}} AND ExceptionType LIKE {{{2}}} AND State IN {{{3}}}", FindAllQuery, 0, 1, 2);
            var matchingExceptions = await AsyncDb.Query<LocalException>(query, new object[] { batteryId, exceptionType + "%", appendableStates });
            return matchingExceptions.FirstOrDefault();
        }

        /// <summary>
        /// Every Ongoing or Pending local row for one battery, with no type filter.
        /// </summary>
        public async Task<IEnumerable<LocalException>> GetAppendableExceptionsForBattery(string batteryId) {
            object[] appendableStates = new object[] { BatteryExceptionState.Ongoing, BatteryExceptionState.Pending };
            var query = string.Format("SELECT * FROM ({0}) WHERE BatteryId = {{{1}}} AND State IN {{{2}}}", FindAllQuery, 0, 1);
            var matchingExceptions = await AsyncDb.Query<LocalException>(query, new object[] { batteryId, appendableStates });
            return matchingExceptions;
        }
    }

    [Table("LocalException")]
    public class LocalExceptionRecord : IRecordType
    {
        /// <summary>
        /// Id and BatteryId are limited to 36 characters.
        /// </summary>
        [PrimaryKey, MaxLength(36)]
        public string Id { get; set; }
        [Indexed, MaxLength(36), NotNull]
        public string BatteryId { get; set; }
        /// <summary>
        /// Stored as a plain int; LocalException reinterprets it as BatteryExceptionState.
        /// </summary>
        [Indexed]
        public int State { get; set; }
        [Indexed]
        public string ExceptionType { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime LastObservedAt { get; set; }
        public DateTime? ResolvedAt { get; set; }
        /// <summary>
        /// Nullable, so a row may carry no first value.
        /// </summary>
        public int? FirstValue { get; set; }

        public LocalExceptionRecord() { }

        [Table("LocalException")]
        public class WriteWrapper
        {
            /// <summary>
            /// Must be set before any property is read, or the getters throw
            /// NullReferenceException.
            /// </summary>
            public LocalExceptionRecord Content; 

            /// <summary>
            /// Setters accept and discard values, so the wrapper always shows Content's data.
            /// </summary>
            public string Id { get => Content.Id; set {} }
            public string BatteryId { get => Content.BatteryId; set {} }
            public int State { get => Content.State; set {} }
            public string ExceptionType { get => Content.ExceptionType; set {} }
            public DateTime StartedAt { get => Content.StartedAt; set {} }
            public DateTime LastObservedAt { get => Content.LastObservedAt; set {} }
            public DateTime? ResolvedAt { get => Content.ResolvedAt; set {} }
            public int? FirstValue { get => Content.FirstValue; set {} }
        }
    }

    public class LocalException : LocalExceptionRecord, IBatteryException {
        public LocalException() : base() { }

        /// <summary>
        /// Builds a new BatteryException copying every column, so MergeExceptions can treat local
        /// rows like remote ones. Later changes to one object do not reach the other.
        /// </summary>
        public static implicit operator BatteryException(LocalException e) {
            return new BatteryException() {
                BatteryId = e.BatteryId,
                ExceptionType = e.ExceptionType,
                FirstValue = e.FirstValue,
                Id = e.Id,
                ResolvedAt = e.ResolvedAt,
                LastObservedAt = e.LastObservedAt,
                StartedAt = e.StartedAt,
                State = e.State
            };
        }

        /// <summary>
        /// SQLite maps this enum view, not the int it hides, as the State column (stored as its int).
        /// </summary>
        [Indexed]
        public BatteryExceptionState State { get => (BatteryExceptionState)base.State; set => base.State = (int)value; }
    }
}
