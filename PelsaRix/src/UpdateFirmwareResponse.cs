/*
 * Reports whether a firmware update succeeded for one tracker serial.
 */
namespace PelsaRix
{
    public class UpdateFirmwareResponse
    {
        public string TrackerSerial { get; set; }
        public bool WasSuccessful { get; set; }
    }
}
