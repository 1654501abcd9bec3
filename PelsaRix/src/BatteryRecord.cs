/*
 * Maps the Battery table with a 36-character string key, a required identifier, indexed columns
 * for barcode, location and filter fields, and nullable numbers and dates for optional data.
 * Battery-prefixed aliases read and write the shared columns without being stored, so code using
 * battery names and code using generic equipment names touch the same values. The nested write
 * wrapper, also mapped to the Battery table, mirrors the column properties by reading them from a
 * held record, without the aliases or ResourceType.
 */
using System;
using SQLite;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  [Table("Battery")]
  public class BatteryRecord : IEquipmentRecord, IRecordType
  {
    /// <summary>
    /// Declared with a 36-character maximum, the same limit the maintenance tables put on their
    /// EquipmentId columns.
    /// </summary>
    [PrimaryKey, MaxLength(36)]
    public string Id { get; set; }
    /// <summary>
    /// Inserting a row whose Identifier is null breaks the NOT NULL constraint.
    /// </summary>
    [NotNull]
    public string Identifier { get; set; }
    [Indexed]
    public string BarcodeString { get; set; }
    [Indexed]
    public string Location { get; set; }
    [Indexed]
    public string SubLocation1 { get; set; }
    [Indexed]
    public string SubLocation2 { get; set; }
    [Indexed]
    public string Make { get; set; }
    public string Model { get; set; }
    public string Serial { get; set; }
    public DateTime? ManufacturedDate { get; set; }

    [Indexed]
    public string VehicleClass { get; set; }

    [Indexed]
    public string WateringSystem { get; set; }

    public string Notes { get; set; }
    public string DatasheetUrl { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string DepreciationTerm { get; set; }
    public string VehicleIdentifier { get; set; }

    [Indexed]
    public string ChargerType { get; set; }
    public string LevelLight { get; set; }
    public string DataTracker { get; set; }
    public string Voltage { get; set; }
    public string CableLocation { get; set; }
    public string CableConnector { get; set; }
    public string CableLength { get; set; }

    [Indexed]
    public string Ownership { get; set; }
    public int? PurchasePrice { get; set; }
    public string PurchaseCondition { get; set; }
    public string ChargerIdentifier { get; set; }
    public int? AmpHours { get; set; }
    public string Dimensions { get; set; }

    /// <summary>
    /// Alias for Identifier, so setting BatteryIdentifier changes Identifier, and [Ignore] stops it
    /// from becoming a second column.
    /// </summary>
    [Ignore]
    public string BatteryIdentifier { get { return Identifier; } set {Identifier = value;} }
    [Ignore]
    public string BatteryMake { get { return Make; } set {Make = value;} }
    [Ignore]
    public string BatteryModel { get { return Model; } set {Model = value;} }
    [Ignore]
    public string BatterySerial { get { return Serial; } set {Serial = value;} }
    [Ignore]
    public DateTime? BatteryManufacturedDate { get { return ManufacturedDate; } set {ManufacturedDate = value;} }

    /// <summary>
    /// Fixed type tag for this record; maintenance classes compare their ResourceType with this
    /// same word to decide whether an equipment id counts as a battery id.
    /// </summary>
    public string ResourceType { get { return "battery"; } }

    /// <summary>
    /// Also mapped to Battery so it can stand in for the record. Every getter reads through Content
    /// and throws if Content is null, and every setter discards its value.
    /// </summary>
    [SQLite.Table("Battery")]
    public class WriteWrapper
    {
      /// <summary>
      /// Held by reference, so later edits to the record show through the wrapper.
      /// </summary>
      public BatteryRecord Content;
      public string Id { get { return Content.Id; } set { } }
      public string Identifier { get { return Content.Identifier; } set { } }
      public string BarcodeString { get { return Content.BarcodeString; } set { } }
      public string Location { get { return Content.Location; } set { } }
      public string SubLocation1 { get { return Content.SubLocation1; } set { } }
      public string SubLocation2 { get { return Content.SubLocation2; } set { } }
      public string Make { get { return Content.Make; } set { } }
      public string Model { get { return Content.Model; } set { } }
      public string Serial { get { return Content.Serial; } set { } }
      public DateTime? ManufacturedDate { get { return Content.ManufacturedDate; } set { } }
      public string VehicleClass { get { return Content.VehicleClass; } set { } }
      public string WateringSystem { get { return Content.WateringSystem; } set { } }
      public string Notes { get { return Content.Notes; } set { } }
      public string DatasheetUrl { get { return Content.DatasheetUrl; } set { } }
      public DateTime? PurchaseDate { get { return Content.PurchaseDate; } set { } }
      public string DepreciationTerm { get { return Content.DepreciationTerm; } set { } }
      public string VehicleIdentifier { get { return Content.VehicleIdentifier; } set { } }
      public string ChargerType { get { return Content.ChargerType; } set { } }
      public string LevelLight { get { return Content.LevelLight; } set { } }
      public string DataTracker { get { return Content.DataTracker; } set { } }
      public string Voltage { get { return Content.Voltage; } set { } }
      public string CableLocation { get { return Content.CableLocation; } set { } }
      public string CableConnector { get { return Content.CableConnector; } set { } }
      public string CableLength { get { return Content.CableLength; } set { } }
      public string Ownership { get { return Content.Ownership; } set { } }
      public int? PurchasePrice { get { return Content.PurchasePrice; } set { } }
      public string PurchaseCondition { get { return Content.PurchaseCondition; } set { } }
      public string ChargerIdentifier { get { return Content.ChargerIdentifier; } set { } }
      public int? AmpHours { get { return Content.AmpHours; } set { } }
      public string Dimensions { get { return Content.Dimensions; } set { } }
    }
  }
}
