/*
 * Maps fluid pad numbers 0 to 10 to the fluid-sensor subsystem's per-pad command ids, which the
 * derived get and set threshold commands look up before they build a request. The read ids live in
 * a per-instance dictionary. The set ids live in a static table, paired with a default threshold
 * for each pad. The enum interleaves set and read ids from 13 upward, so each pad's set id is odd
 * and its read id is the next even value.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public class FluidSensorCommand : UartCommand
    {
        /// <summary>
        /// Returns null for a pad number that is not in the set table, because TryGetValue leaves
        /// padInfo at its default on a miss, so callers must check the result.
        /// </summary>
        static public FluidPadInfo FluidPadInfoForId(int id)
        {
            FluidPadInfo padInfo = null;

            // The bool result is ignored; a miss is signalled only by the null in padInfo.
            SetFluidPadNumberMap.TryGetValue(id, out padInfo);

            return padInfo;
        }

        protected override SubSystemId SubSystemId { get; } = SubSystemId.FluidSensor;

        /// <summary>
        /// An instance field, so each command object gets its own copy.
        /// GetFluidPadThresholdsCommand.Setup looks pads up here and only logs an error for an
        /// unknown number.
        /// </summary>
        public Dictionary<int, UartCommandId> ReadFluidPadNumberMap = new Dictionary<int, UartCommandId>() {
            {  0, UartCommandId.ReadFluidPad0Threshold },
            {  1, UartCommandId.ReadFluidPad1Threshold },
            {  2, UartCommandId.ReadFluidPad2Threshold },
            {  3, UartCommandId.ReadFluidPad3Threshold },
            {  4, UartCommandId.ReadFluidPad4Threshold },
            {  5, UartCommandId.ReadFluidPad5Threshold },
            {  6, UartCommandId.ReadFluidPad6Threshold },
            {  7, UartCommandId.ReadFluidPad7Threshold },
            {  8, UartCommandId.ReadFluidPad8Threshold },
            {  9, UartCommandId.ReadFluidPad9Threshold },
            { 10, UartCommandId.ReadFluidPad10Threshold }
        };

        /// <summary>
        /// A static field shared by every instance, and by FluidPadInfoForId and
        /// SetFluidPadThresholdsCommand. Its keys must match those of ReadFluidPadNumberMap for a
        /// pad to be both readable and writable.
        /// </summary>
        public static Dictionary<int, FluidPadInfo> SetFluidPadNumberMap = new Dictionary<int, FluidPadInfo>() 
        {
            {  0, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad0Threshold,  DefaultThresholdValue = 11000 } },
            {  1, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad1Threshold,  DefaultThresholdValue = 11700 } },
            {  2, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad2Threshold,  DefaultThresholdValue = 11400 } },
            {  3, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad3Threshold,  DefaultThresholdValue = 11300 } },
            {  4, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad4Threshold,  DefaultThresholdValue = 11200 } },
            {  5, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad5Threshold,  DefaultThresholdValue = 11600 } },
            {  6, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad6Threshold,  DefaultThresholdValue = 10900 } },
            {  7, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad7Threshold,  DefaultThresholdValue = 12000 } },
            {  8, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad8Threshold,  DefaultThresholdValue = 10600 } },
            {  9, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad9Threshold,  DefaultThresholdValue = 10950 } },
            { 10, new FluidPadInfo() { CommandId = UartCommandId.SetFluidPad10Threshold, DefaultThresholdValue = 10450 } }
        };

        /// <summary>
        /// Pairs a pad's set command id with the threshold that pad starts from.
        /// </summary>
        public class FluidPadInfo
        {
            public UartCommandId CommandId {get;set;}
            /// <summary>
            /// Stored as a ushort, so a default must lie between 0 and 65535; the defaults in the
            /// table run from 10450 to 12000.
            /// </summary>
            public ushort DefaultThresholdValue {get;set;}
        }

        /// <summary>
        /// Pad n uses 13 + 2n to set and 14 + 2n to read; for example, pad 4 gives 21 and 22.
        /// </summary>
        public enum UartCommandId : byte
        {
            SetFluidPad0Threshold	= 13,
            ReadFluidPad0Threshold	= 14,
            SetFluidPad1Threshold	= 15,
            ReadFluidPad1Threshold	= 16,
            SetFluidPad2Threshold	= 17,
            ReadFluidPad2Threshold	= 18,
            SetFluidPad3Threshold	= 19,
            ReadFluidPad3Threshold	= 20,
            SetFluidPad4Threshold	= 21,
            ReadFluidPad4Threshold	= 22,
            SetFluidPad5Threshold	= 23,
            ReadFluidPad5Threshold	= 24,
            SetFluidPad6Threshold	= 25,
            ReadFluidPad6Threshold	= 26,
            SetFluidPad7Threshold	= 27,
            ReadFluidPad7Threshold	= 28,
            SetFluidPad8Threshold	= 29,
            ReadFluidPad8Threshold	= 30,
            SetFluidPad9Threshold	= 31,
            ReadFluidPad9Threshold	= 32,
            SetFluidPad10Threshold	= 33,
            ReadFluidPad10Threshold	= 34
        }
    }
}
