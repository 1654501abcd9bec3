/*
 * Signals that the current organisation changed while a firmware update was running.
 */
namespace PelsaRix
{
    public class OrgChangedDuringFirmwareUpdateException : WorkCannotContinueException
    {
        public OrgChangedDuringFirmwareUpdateException() : base("Current Org changed during firmware update")
        {
        }
    }
}
