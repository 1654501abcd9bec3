/*
 * Sets the data width and command id for four calibration writes. The literal ids 0, 2, 4 and 6
 * equal the matching Set values in CalibrationCommand.UartCommandId. The temperature offsets go
 * out as one byte and the voltage offsets as two.
 */
namespace PelsaRix
{
    public class SetFluidTempCalibrationCommand : SetCalibrationCommand
    {
        public override int DataLength { get; } = 1;
        protected override byte CommandId { get; set; } = 0x0;
    }
    
    public class SetAmbientTempCalibrationCommand : SetCalibrationCommand
    {
        public override int DataLength { get; } = 1;
        protected override byte CommandId { get; set; } = 0x2;
    }

    public class SetBatteryVoltageCalibrationCommand : SetCalibrationCommand
    {
        public override int DataLength { get; } = 2;
        protected override byte CommandId { get; set; } = 0x4;
    }

    public class SetHalfBatteryVoltageCalibrationCommand : SetCalibrationCommand
    {
        public override int DataLength { get; } = 2;
        protected override byte CommandId { get; set; } = 0x6;
    }
}
