/*
 * Exception raised when tracker installation targets a battery that already has a tracker record.
 */
namespace PelsaRix
{
    public class BatteryAlreadyHasTrackerException : WorkCannotContinueException
    {
        public BatteryAlreadyHasTrackerException() : base("InstallTracker was requested for a battery that already has an installed tracker") { }
    }
}
