using System.Collections.Generic;

namespace PelsaRix
{
    /// <summary>
    /// How the simulated tracker (FakeRaptor) answers one command: with a NACK that names
    /// MissingPacketIndices as lost, by disconnecting, by not answering at all, or else with the
    /// bytes the command's SimulateResponse builds from this object.
    /// </summary>
    public class BLEResponse
    {
        public bool ShouldDisconnect { get; set; }
        public bool ShouldNack { get; set; }
        public bool ShouldTimeout { get; set; }
        public IEnumerable<int> MissingPacketIndices { get; set; } = new int[0];
    }

    public class WriteParameterBLEResponse : BLEResponse
    {
        public ReadWriteParameterErrorCode ErrorCode { get; set; }
        public byte ParameterId { get; set; }
    }

    public class ReadParameterBLEResponse : BLEResponse
    {
        public ReadWriteParameterErrorCode ErrorCode { get; set; }
        public byte ParameterId { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Success false makes the simulated bootloader answer with a non-zero status.
    /// </summary>
    public class BootloadBLEResponse : BLEResponse
    {
        public bool Success { get; set; }
    }

    public class ReadLatestBLEResponse : BLEResponse
    {
        public int AmbientTemperature { get; set; }
        public int BatteryAngle { get; set; }
        public int BatteryCapacity { get; set; }
        public int FluidLevel { get; set; }
        public int DirtyVoltage { get; set; }
        public int FluidTemperature { get; set; }
        public int HalfVoltage { get; set; }
        public int Voltage { get; set; }
        public int CurrentEventIndex { get; set; }
    }

    public class ReadDataBLEResponse : BLEResponse
    {
        public IEnumerable<EventReading> Events { get; set; }
    }
}
