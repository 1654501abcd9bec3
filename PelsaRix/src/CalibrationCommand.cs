namespace PelsaRix
{
    /// <summary>
    /// Commands for the calibration subsystem. Each sensor has a set command on an even byte and
    /// the matching get command on the next odd byte.
    /// </summary>
    public class CalibrationCommand : UartCommand
    {
        protected override SubSystemId SubSystemId { get; } = SubSystemId.Calibration;

        public enum UartCommandId : byte
        {
            SetFluidTempCalibration				= 0,	//Specifically set Fluid Temperature Sensor calibration 
            GetFluidTempCalibration				= 1,	//Specifically get Fluid Temperature Sensor calibration 
            SetAmbientTempCalibration			= 2,	//Specifically set Ambient Temperature Sensor calibration 
            GetAmbientTempCalibration			= 3,	//Specifically get Ambient Temperature Sensor calibration 
            SetBatteryVoltageCalibration		= 4,	
            GetBatteryVoltageCalibration		= 5,	
            SetHalfBatteryVoltageCalibration	= 6,	
            GetHalfBatteryVoltageCalibration	= 7,	
            SetDirtyVoltageCalibration			= 8,	
            GetDirtyVoltageCalibration			= 9,	
            SetAccelerometerCalibration			= 10,
            GetAccelerometerCalibration			= 11,
        }
    }
}
