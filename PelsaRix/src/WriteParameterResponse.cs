/*
 * Response data holding a configuration parameter and its read/write error code.
 */
namespace PelsaRix
{
    public class WriteParameterResponse : Response
    {
        public BatteryConfiguration.ConfigurationData<ConfigurationParameterId> Parameter { get; set; }
        public ReadWriteParameterErrorCode ErrorCode { get; set; }
    }
}
