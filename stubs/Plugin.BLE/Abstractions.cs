// Stand-in for the Plugin.BLE library (namespace Plugin.BLE.Abstractions): device state,
// advertisement records and connect parameters.
namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    /// <summary>
    /// Advertising data types; the value is the AD type code of the Bluetooth Core specification.
    /// </summary>
    public enum AdvertisementRecordType
    {
        ManufacturerSpecificData = 0xFF
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }

        public byte[] Data { get; }
    }

    public struct ConnectParameters
    {
    }
}
