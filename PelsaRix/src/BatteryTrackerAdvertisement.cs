/*
 * Holds one parsed tracker advertisement as plain settable properties.
 * RaptorProtocolHandler.ExtractAdvertisingData fills it through an out parameter.
 * BatteryTrackerBLE then reads the serial number to prefix its log lines and combines the three
 * firmware bytes into a semantic version.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Background advertising data from the fleetwide tracker protocol.
    /// </summary>
    public class BatteryTrackerAdvertisement
    {
        public AdvertisingDataStatus Status { get; set; }
        public DateTime ReceivedAt { get; set; }
        /// <summary>
        /// Read with null propagation by BatteryTrackerBLE, so a missing advertisement gives a null
        /// id rather than an exception.
        /// </summary>
        public byte[] ManufacturerId { get; set; }
        public string SerialNumber { get; set; } // {id}_{fleetwideTrackerId}
        public DateTime CurrentTime { get; set; } // now available!
        public Voltage Voltage { get; set; }
        public Temperature AmbientTemperature { get; set; }
        public FluidLevel FluidLevel { get; set; }
        public Angle BatteryAngle { get; set; }
        public ushort CurrentEventIndex { get; set; }
        public ushort LastImpactExceptionIndex { get; set; }
        public ushort LastPowerExceptionIndex { get; set; }
        public ushort LastBatteryVoltageExceptionIndex { get; set; }
        public ushort LastAmbientTemperatureExceptionIndex { get; set; }
        public ushort LastAngleExceptionIndex { get; set; }
        // Firmware tag is stored in the following three members.
        // {major}_{minor}_{subMinor}
        public byte FirmwareVersionMajor { get; set; }
        public byte FirmwareVersionMinor { get; set; }
        public byte FirmwareVersionSubMinor { get; set; }
        /// <summary>
        /// Filled from the scanning device's Rssi at extraction time, not from the advertisement
        /// payload.
        /// </summary>
        public int Rssi { get; set; }
        public bool TimestampReconstructionBusy { get; set; }
    }
}
