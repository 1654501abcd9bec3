/*
 * Reads battery status rows from the current organization's database and maps battery tracker
 * records to the BatteryTracker table. ForBattery wraps the text that FindAllQuery builds.
 * FindAllQuery looks up the table name through the current organization handle each time it is
 * read, so both follow whichever organization is current at call time. WrapRecordForWriting hands
 * out one write wrapper and repoints it at each record passed in. BatteryTrackerRecord and its
 * nested WriteWrapper name the same table, and the wrapper exposes the record's columns through
 * read-through properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Connectivity.Abstractions;
using PerpetualEngine.Storage;
using SimpleInjector;
using SQLite;

namespace PelsaRix
{
	[HasWebCallbacks]
	public class BatteryStatusRepository : ModelRepository<BatteryStatus>
	{
		public BatteryStatusRepository (ILogPrinter printer,
			AppStateHolder appStateHolder,
			Container container, OrganizationHandlesRepository orgHandles)
			: base(printer, appStateHolder, orgHandles, container)
		{
		}

		[WebCallback]
		public async Task<IEnumerable<BatteryStatus>> ForBattery(string batteryId) {
			// The inner query already selects from the current organization's table in TakenAt
			// order, so results come back oldest first. The doubled braces leave a literal {0}
			// placeholder in the text for the database layer to fill with batteryId, given as a
			// one-element list so "in {0}" expands to "in (?)".
			string query = $"SELECT * FROM ({ FindAllQuery }) WHERE BatteryId in {{0}}";
			// The query runs on this repository's own AsyncDb, while the table name inside it came
			// from the AsyncDb of the current organization handle.
			return await AsyncDb.Query<BatteryStatus> (query, new[] { batteryId });
		}

		/// <summary>
		/// Built fresh on every read rather than cached. With a table name T the result is SELECT *
		/// FROM T ORDER BY TakenAt ASC, which ForBattery then nests as a subquery.
		/// </summary>
		public override string FindAllQuery { 
			get{
				var query = @"SELECT * FROM {0} ORDER BY TakenAt ASC";
				// FindCurrent is called on each access, so a read made after the current
				// organization changes names that organization's table.
				var tableName = this.OrganizationHandlesRepository.FindCurrent().AsyncDb.GetTableName<BatteryStatus>();
				return string.Format(query, tableName);
			}
		}

        /// <summary>
        /// The caller passes null on the first call and the returned wrapper on later calls. The
        /// same object is then reused, so after each call it points at the latest record, and any
        /// earlier reference to it sees that change.
        /// </summary>
        public override object WrapRecordForWriting(BatteryStatus o, object lastWrapper)
        {
            if (lastWrapper == null)
            {
                return new BatteryStatusRecord.WriteWrapper()
                {
                    Content = o
                };
            }
            else
            {
                // The cast throws InvalidCastException if lastWrapper is not a
                // BatteryStatusRecord.WriteWrapper.
                BatteryStatusRecord.WriteWrapper w = (BatteryStatusRecord.WriteWrapper)lastWrapper;
                w.Content = o;
                return w;
            }
        }
	}

    /// <summary>
    /// Table-mapped shape of a battery tracker. ResourceType is computed, and every other member is
    /// a settable property.
    /// </summary>
    [Table ("BatteryTracker")]
    public class BatteryTrackerRecord : IEquipmentRecord
    {
        /// <summary>
        /// Id is the primary key and is declared with a maximum length of 36, the same limit as the
        /// two indexed id columns below.
        /// </summary>
        [PrimaryKey, MaxLength (36)]
        public string Id { get; set; }
        /// <summary>
        /// NotNull makes the Serial column reject null, so a record must have Serial set before it
        /// is written.
        /// </summary>
        [NotNull]
        public string Serial { get; set; }
        [Indexed, MaxLength (36)]
        public string BatteryId { get; set; }
        [Indexed, MaxLength (36)]
        public string BatteryTrackerConfigurationId { get; set; }
        public string FirmwareVersion { get; set; }
        public string HardwareVersion { get; set; }
        /// <summary>
        /// Nullable, so a tracker that has never been read can store no time rather than a default
        /// DateTime.
        /// </summary>
        public DateTime? LastReadTime { get; set; }
        public int? LastSeenExceptionIndex { get; set; }

        /// <summary>
        /// Returns the same constant for every record, whatever its data.
        /// </summary>
        public string ResourceType { 
			get{
                return "battery_tracker";
			}
		}

        public string Identifier { get; set; }
        public string BarcodeString { get; set; }
        public string Location { get; set; }
        public string SubLocation1 { get; set; }
        public string SubLocation2 { get; set; }
        public string Notes { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public DateTime? ManufacturedDate { get; set; }
        public DateTime? PurchaseDate { get; set; }
        public string DepreciationTerm { get; set; }
        public string ChargerType { get; set; }
        public string Dimensions { get; set; }
        public string CableConnector { get; set; }
        /// <summary>
        /// These five ints are not nullable, so a record whose offsets were never set carries 0 for
        /// each.
        /// </summary>
        public int WaterPressureCalibrationOffset { get; set; }
        public int BatteryCurrentCalibrationOffset { get; set; }
        public int XAxisZeroValue { get; set; }
        public int YAxisZeroValue { get; set; }
        public int ZAxisZeroValue { get; set; }


        /// <summary>
        /// Given the same table name as the outer record, so statements built from it target
        /// BatteryTracker. Every property reads through Content, and every setter discards its
        /// value. Content must therefore be assigned before any property is read, or a
        /// NullReferenceException follows. ResourceType has no counterpart here.
        /// </summary>
        [Table ("BatteryTracker")]
        public class WriteWrapper
        {
            public BatteryTrackerRecord Content;
            //important - properties used by statements must match what's in the database and have setters defined

            public string Id { get { return Content.Id; } set { } }
            public string Serial { get { return Content.Serial; } set { } }
            public string BatteryId { get { return Content.BatteryId; } set { } }
            public string BatteryTrackerConfigurationId { get { return Content.BatteryTrackerConfigurationId; } set { } }
            public string FirmwareVersion { get { return Content.FirmwareVersion; } set { } }
            public string HardwareVersion { get { return Content.HardwareVersion; } set { } }
            public DateTime? LastReadTime { get { return Content.LastReadTime; } set { } }
            public int? LastSeenExceptionIndex { get { return Content.LastSeenExceptionIndex; } set { } }
            public string Identifier { get { return Content.Identifier; } set { } }
            public string BarcodeString { get { return Content.BarcodeString; } set { } }
            public string Location { get { return Content.Location; } set { } }
            public string SubLocation1 { get { return Content.SubLocation1; } set { } }
            public string SubLocation2 { get { return Content.SubLocation2; } set { } }
            public string Notes { get { return Content.Notes; } set { } }
            public string Make { get { return Content.Make; } set { } }
            public string Model { get { return Content.Model; } set { } }
            public DateTime? ManufacturedDate { get { return Content.ManufacturedDate; } set { } }
            public DateTime? PurchaseDate { get { return Content.PurchaseDate; } set { } }
            public string DepreciationTerm { get { return Content.DepreciationTerm; } set { } }
            public string ChargerType { get { return Content.ChargerType; } set { } }
            public string Dimensions { get { return Content.Dimensions; } set { } }
            public string CableConnector { get { return Content.CableConnector; } set { } }
            public int WaterPressureCalibrationOffset { get { return Content.WaterPressureCalibrationOffset; } set { } }
            public int BatteryCurrentCalibrationOffset { get { return Content.BatteryCurrentCalibrationOffset; } set { } }
            public int XAxisZeroValue { get { return Content.XAxisZeroValue; } set { } }
            public int YAxisZeroValue { get { return Content.YAxisZeroValue; } set { } }
            public int ZAxisZeroValue { get { return Content.ZAxisZeroValue; } set { } }
        }
    }
}
