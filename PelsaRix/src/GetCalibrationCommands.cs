/*
 * Defines the concrete calibration reads, each fixing only its command byte and payload length,
 * while GetCalibrationCommand does the length check and signed decoding. The temperature reads use
 * one byte and the battery voltage reads use two.
 */
namespace PelsaRix
{
    /// <summary>
    /// The DataLength of each get class must match its set counterpart, or the length check fails.
    /// </summary>
    public class GetFluidTempCalibrationCommand : GetCalibrationCommand
    {
        /// <summary>
        /// A single byte is decoded as sbyte, so values range from -128 to 127.
        /// </summary>
        public override int DataLength { get; } = 1;
        protected override byte CommandId { get; set; } = (byte)UartCommandId.GetFluidTempCalibration;
    }

    public class GetAmbientTempCalibrationCommand : GetCalibrationCommand
    {
        public override int DataLength { get; } = 1;
        protected override byte CommandId { get; set; } = (byte)UartCommandId.GetAmbientTempCalibration;
    }
    
    /// <summary>
    /// Two-byte value.
    /// </summary>
    public class GetBatteryVoltageCalibrationCommand : GetCalibrationCommand
    {
        public override int DataLength { get; } = 2;
        protected override byte CommandId { get; set; } = (byte)UartCommandId.GetBatteryVoltageCalibration;
    }
    
    public class GetHalfBatteryVoltageCalibrationCommand : GetCalibrationCommand
    {
        /// <summary>
        /// Two bytes are decoded with BitConverter.ToInt16, so values range from -32768 to 32767.
        /// </summary>
        public override int DataLength { get; } = 2;
        protected override byte CommandId { get; set; } = (byte)UartCommandId.GetHalfBatteryVoltageCalibration;
    }
}
