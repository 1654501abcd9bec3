/*
 * Builds one advertisement payload layout by filling the inherited ScanFields, one entry per field
 * in the order added. Each entry pairs a key with a byte width and a decoder: the key is
 * PropInfo's result for a property name, or a DummyPropertyInfo for the leading DeviceName run.
 * The widths add up to 29 bytes.
 */
using System;
using System.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Each value added here is a Tuple whose Item1 is the field's width in bytes and whose Item2
    /// is the decoder. Every decoder reads from index 0 of the array it receives, so it expects
    /// only that field's own bytes.
    /// </summary>
    public class AdvertisementDataParserV19 : AdvertisementDataParser
    {
        /// <summary>
        /// Unlike AdvertisementDataParserV18, this layout has no unused runs; DeviceName is the
        /// only entry without a decoder. It adds three 2-byte indexes for battery voltage, ambient
        /// temperature and angle exceptions, and it places BatteryAngle after the three firmware
        /// bytes instead of after FluidLevel. The multi-byte fields use BitConverter, so they are
        /// read in the machine's byte order. Single-byte fields pass the unsigned byte on as is,
        /// and Convert.ToBoolean treats any nonzero byte as true.
        /// </summary>
        public AdvertisementDataParserV19()
        {
            // DeviceName - only needed on scanned device
            ScanFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(2, null));

            // CurrentTime
            ScanFields.Add(PropInfo("CurrentTime"), new Tuple<int, Func<byte[], object>>(4,
                bytes => DateTimeExt.FromUnixTime(BitConverter.ToUInt32(bytes, 0))));

            // Voltage
            ScanFields.Add(PropInfo("Voltage"), new Tuple<int, Func<byte[], object>>(4,
                bytes => Voltage.FromMillivolts(BitConverter.ToUInt32(bytes, 0))));

            // AmbientTemperature
            ScanFields.Add(PropInfo("AmbientTemperature"), new Tuple<int, Func<byte[], object>>(1,
                bytes => Temperature.FromCelsius(bytes.First())));

            // FluidLevel
            ScanFields.Add(PropInfo("FluidLevel"), new Tuple<int, Func<byte[], object>>(1,
                bytes => FluidLevel.FromInt(bytes.First())));

            // CurrentEventIndex
            ScanFields.Add(PropInfo("CurrentEventIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // LastImpactExceptionIndex
            ScanFields.Add(PropInfo("LastImpactExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // LastPowerExceptionIndex
            ScanFields.Add(PropInfo("LastPowerExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // LastBatteryVoltageExceptionIndex
            ScanFields.Add(PropInfo("LastBatteryVoltageExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // LastAmbientTemperatureExceptionIndex
            ScanFields.Add(PropInfo("LastAmbientTemperatureExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // LastAngleExceptionIndex
            ScanFields.Add(PropInfo("LastAngleExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // FirmwareVersionMajor
            ScanFields.Add(PropInfo("FirmwareVersionMajor"), new Tuple<int, Func<byte[], object>>(1,
                bytes => bytes.First()));

            // FirmwareVersionMinor
            ScanFields.Add(PropInfo("FirmwareVersionMinor"), new Tuple<int, Func<byte[], object>>(1,
                bytes => bytes.First()));

            // FirmwareVersionSubMinor
            ScanFields.Add(PropInfo("FirmwareVersionSubMinor"), new Tuple<int, Func<byte[], object>>(1,
                bytes => bytes.First()));

            // BatteryAngle
            ScanFields.Add(PropInfo("BatteryAngle"), new Tuple<int, Func<byte[], object>>(1,
                bytes => Angle.FromDegrees(bytes.First())));

            // TimestampReconstructionBusy
            ScanFields.Add(PropInfo("TimestampReconstructionBusy"), new Tuple<int, Func<byte[], object>>(1,
                bytes => Convert.ToBoolean(bytes.First())));
        }
    }
}
