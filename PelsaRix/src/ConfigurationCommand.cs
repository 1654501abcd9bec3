/*
 * Groups the device's configuration requests under one subsystem. Every derived command inherits
 * SubSystemId.Configuration as its first request byte and uses one of these enum values as its
 * second byte, and the reply must echo both.
 */
namespace PelsaRix
{
    public class ConfigurationCommand : UartCommand
    {
        protected override SubSystemId SubSystemId { get; } = SubSystemId.Configuration;

        public enum UartCommandId : byte
        {
            SetBatteryPartNumber	= 0,
            GetBatteryPartNumber	= 1,
            SetBluetoothAddress		= 2,
            GetBluetoothAddress		= 3,
            SetPartNumber			= 4,
            GetPartNumber			= 5,
            SetBuildDate			= 6,
            GetBuildDate			= 7,
            SetShipInfo				= 8,
            GetShipInfo				= 9,
            GetSoftwareVersion		= 10,
            WriteToFlash            = 11,
            ReadFromFlash           = 12,
            EraseEventLog           = 13,
        }
    }
}
