namespace PelsaRix
{
    /// <summary>
    /// Latest sensor values of a tracker. LatestSensorDataParser sets these properties by name
    /// through reflection, so names and types must stay as they are. Values the tracker's firmware
    /// does not send stay null (BatteryCurrent and WaterPressure before 0.18.100).
    /// </summary>
    public class ReadLatestResponse : Response
    {
        public Voltage Voltage { get; set; }
        public Voltage HalfVoltage { get; set; }
        public Temperature AmbientTemperature { get; set; }
        public FluidLevel FluidLevel { get; set; }
        public Angle BatteryAngle { get; set; }
        public Current BatteryCurrent { get; set; }
        public WaterPressure WaterPressure { get; set; }
        public ushort CurrentEventIndex { get; set; }
    }
}
