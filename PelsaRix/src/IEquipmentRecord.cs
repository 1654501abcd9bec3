/*
 * Read-only view of an equipment record in which every member is a get-only string except the two
 * nullable dates. Redeclaring Id as get-only hides the settable Id of IRecordType, so the setter
 * is reached only through an IRecordType reference.
 */
using SQLite;
using System;
using Plugin.BLE.Abstractions.Contracts;
using Newtonsoft.Json.Linq;
using PelsaRix;

namespace PelsaRix {
    public interface IEquipmentRecord : IRecordType {
        string ResourceType { get; }
        string Id { get; }
        string Identifier { get; }
        string BarcodeString { get; }
        string Location { get; }
        string SubLocation1 { get; }
        string SubLocation2 { get; }
        string Notes { get; }
        string Make { get; }
        string Model { get; }
        string Serial { get; }
        DateTime? ManufacturedDate { get; }
        DateTime? PurchaseDate { get; }
        string DepreciationTerm { get; }
        string ChargerType { get; }
        string Dimensions { get;}
        string CableConnector { get; }
    }
}
