/*
 * Maps the Charger table with the same key, identifier, location and purchase columns as the
 * battery table, plus a nullable decommission time. Charger-prefixed aliases forward to the shared
 * columns without being stored. The fixed resource type "charger" lets maintenance records tell
 * charger ids apart from other equipment ids. The nested write wrapper is mapped to the same
 * table, reads every stored column from a held record and discards any assigned values.
 */
using System;
using SQLite;
using XLabs.Ioc;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
  [Table("Charger")]
  public class ChargerRecord : IEquipmentRecord, IRecordType
  {
    [PrimaryKey, MaxLength(36)]
    public string Id { get; set; }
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
    public string Notes { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public int? PurchasePrice { get; set; }
    public string PurchaseCondition { get; set; }
    public string DepreciationTerm { get; set; }

    /// <summary>
    /// Indexed for lookups by charger type, in the same way as the battery table's ChargerType
    /// column.
    /// </summary>
    [Indexed]
    public string ChargerType { get; set; }
    public string Dimensions { get; set; }
    public string CableConnector { get; set; }
    /// <summary>
    /// A null value means no decommission time has been recorded.
    /// </summary>
    public DateTime? DecommissionedAt { get; set; }

    [Ignore]
    public string ChargerIdentifier { get { return Identifier; } set {Identifier = value;} }
    [Ignore]
    public string ChargerMake { get { return Make; } set {Make = value;} }
    [Ignore]
    public string ChargerModel { get { return Model; } set {Model = value;} }
    [Ignore]
    public string ChargerSerial { get { return Serial; } set {Serial = value;} }
    [Ignore]
    public DateTime? ChargerManufacturedDate { get { return ManufacturedDate; } set {ManufacturedDate = value;} }

    public string ResourceType { get { return "charger"; } }

    /// <summary>
    /// Getters throw when Content is null, and the empty setters drop any values assigned to the
    /// wrapper.
    /// </summary>
    [SQLite.Table("Charger")]
    public class WriteWrapper
    {
      /// <summary>
      /// Kept by reference, so each getter returns the record's value at the moment it runs.
      /// </summary>
      public ChargerRecord Content;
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
      public string Notes { get { return Content.Notes; } set { } }
      public DateTime? PurchaseDate { get { return Content.PurchaseDate; } set { } }
      public int? PurchasePrice { get { return Content.PurchasePrice; } set { } }
      public string PurchaseCondition { get { return Content.PurchaseCondition; } set { } }
      public string DepreciationTerm { get { return Content.DepreciationTerm; } set { } }
      public string ChargerType { get { return Content.ChargerType; } set { } }
      public string Dimensions { get { return Content.Dimensions; } set { } }
      public string CableConnector { get { return Content.CableConnector; } set { } }
      public DateTime? DecommissionedAt { get { return Content.DecommissionedAt; } set { } }
    }
  }
}
