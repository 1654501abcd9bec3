namespace PelsaRix
{
    /// <summary>
    /// Value is boxed in the parameter's DataType (byte, sbyte, UInt16, ...).
    /// </summary>
    public class ReadParameterResponse : Response
    {
        public BatteryConfiguration.ConfigurationData<ConfigurationParameterId> Parameter { get; set; }
        public object Value { get; set; }
    }
}
