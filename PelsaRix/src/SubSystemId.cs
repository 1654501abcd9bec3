/*
 * Byte-sized subsystem ids 0 to 13 with no gaps. Values 12, 11 and 10 are listed in reverse, so
 * declaration order differs from numeric order.
 */
using PelsaRix;

namespace PelsaRix
{
    public enum SubSystemId : byte
    {
        NetworkObject = 0,
        TestManagement = 1,
        ExternalFluidProbe = 2,
        FluidSensor = 3,
        PressureSensor = 4,
        FlowSensor = 5,
        CurrentSensor = 6,
        BatterySensor = 7,
        Accelerometer = 8,
        AmbientTemperature = 9,
        Bluetooth = 12,
        GPIO = 11,
        Configuration = 10,
        Calibration = 13
    }
}
