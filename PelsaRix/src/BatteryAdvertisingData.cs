/*
 * Extends a received tracker advertisement with the battery and tracker it belongs to. The
 * constructor copies the advertisement's timing, identity, sensor, event-index, firmware and
 * signal-strength values, then adds the ids passed in.
 */
namespace PelsaRix
{
    public class BatteryAdvertisingData : BatteryTrackerAdvertisement
    {
        public BatteryAdvertisingData(BatteryTrackerAdvertisement adv, string batteryId, string trackerId)
        {
            this.ReceivedAt = adv.ReceivedAt;
            this.ManufacturerId = adv.ManufacturerId;
            this.SerialNumber = adv.SerialNumber;
            this.CurrentTime = adv.CurrentTime;
            this.Voltage = adv.Voltage;
            this.AmbientTemperature = adv.AmbientTemperature;
            this.FluidLevel = adv.FluidLevel;
            this.BatteryAngle = adv.BatteryAngle;
            this.CurrentEventIndex = adv.CurrentEventIndex;
            this.LastImpactExceptionIndex = adv.LastImpactExceptionIndex;
            this.LastPowerExceptionIndex = adv.LastPowerExceptionIndex;
            this.FirmwareVersionMajor = adv.FirmwareVersionMajor;
            this.FirmwareVersionMinor = adv.FirmwareVersionMinor;
            this.FirmwareVersionSubMinor = adv.FirmwareVersionSubMinor;
            this.Rssi = adv.Rssi;

            BatteryId = batteryId;
            // Taken from the advertisement's SerialNumber, so at construction TrackerSerial and
            // SerialNumber hold the same value.
            TrackerSerial = adv.SerialNumber;
            TrackerId = trackerId;
        }

        public string BatteryId { get; set; }
        public string TrackerSerial { get; set; }
        public string TrackerId { get; set; }
    }
}
