/*
 * Links a battery id with a tracker's serial and id.
 */
namespace PelsaRix
{
    public class BatteryTrackerObservation
    {
        public string BatteryId { get; set; }
        public string TrackerSerial { get; set; }
        public string TrackerId { get; set; }
    }
}
