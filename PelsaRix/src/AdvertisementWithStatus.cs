using Plugin.BLE.Abstractions.Contracts;

namespace PelsaRix
{
    /// <summary>
    /// One advertisement seen by the scan, with the device that sent it and whether its data is a
    /// tracker's.
    /// </summary>
    public class AdvertisementWithStatus
    {
        public BatteryTrackerAdvertisement Advertisement { get; set; }
        public AdvertisingDataStatus Status { get; set; }
        public IDevice Device { get; set; }
    }
}
