using System.Collections.Generic;

namespace PelsaRix
{
    /// <summary>
    /// Kept between attempts of an UpdateConfigs work item, so a resumed run sends only the
    /// commands still queued. The accelerometer flag starts true, as in InstallTrackerState, so a
    /// fresh state zeroes the angle before the thresholds are written.
    /// </summary>
    public class UpdateConfigsState
    {
        public Queue<BatteryTrackerCommand> ConfigCommandsToSend;
        public bool AccelerometerZeroRequired = true;
    }
}
