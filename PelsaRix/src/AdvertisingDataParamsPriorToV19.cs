/*
 * Byte offsets and widths for slicing a fixed 34-byte advertising record, where each field is the
 * Size bytes starting at its Offset. From offset 8 on, each offset equals the previous offset plus
 * its size, so those fields sit end to end with no gaps or overlaps.
 */
namespace PelsaRix {
    public static class AdvertisingDataParamsPriorToV19 {
        public const int TotalLength = 34;
        /// <summary>
        /// Equals ManufacturerIdSize 2 plus SerialNumberSize 4, the two fields at offsets 0 and 2.
        /// </summary>
        public const int MfgDataLength = 6;
        /// <summary>
        /// Six more than SerialNumberOffset, so the two are measured from different starting points
        /// and are not interchangeable.
        /// </summary>
        public const int SerialNumberAbsoluteOffset = 8;

        public const int ManufacturerIdOffset = 0;
        public const int ManufacturerIdSize = 2;

        public const int SerialNumberOffset = 2;
        public const int SerialNumberSize = 4;

        // 8
        public const int TimeOffset = 8;
        public const int TimeSize = 4;

        // 12
        public const int VoltageOffset = 12;
        public const int VoltageSize = 4;

        // 16
        public const int AmbientTempOffset = 16;
        public const int AmbientTempSize = 1;

        // 17
        public const int FluidTempOffset = 17;
        public const int FluidTempSize = 1;

        // 18
        public const int FluidLevelOffset = 18;
        public const int FluidLevelSize = 1;

        // 19
        public const int BatteryAngleOffset = 19;
        public const int BatteryAngleSize = 1;

        // 20
        public const int CurrentEventIndexOffset = 20;
        public const int CurrentEventIndexSize = 2;

        public const int LastImpactExceptionIndexOffset = 22;
        public const int LastImpactExceptionIndexSize = 2;

        public const int LastFluidTemperatureExceptionIndexOffset = 24;
        public const int LastFluidTemperatureExceptionIndexSize = 2;

        public const int LastPowerExceptionIndexOffset = 26;
        public const int LastPowerExceptionIndexSize = 2;

        public const int LastOtherExceptionIndexOffset = 28;
        public const int LastOtherExceptionIndexSize = 2;

        public const int FirmwareVersionMajorOffset = 30;
        public const int FirmwareVersionMajorSize = 1;

        public const int FirmwareVersionMinorOffset = 31;
        public const int FirmwareVersionMinorSize = 1;

        public const int FirmwareVersionSubMinorOffset = 32;
        public const int FirmwareVersionSubMinorSize = 1;

        /// <summary>
        /// Closes the record: offset 33 plus size 1 gives TotalLength 34, so a shorter buffer
        /// cannot hold this byte.
        /// </summary>
        public const int TimestampReconstructionBusyOffset = 33;
        public const int TimestampReconstructionBusySize = 1;
    }
}
