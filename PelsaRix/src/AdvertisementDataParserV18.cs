/*
 * Builds one advertisement payload layout by filling the inherited ScanFields, one entry per field
 * in the order added. Each entry pairs a key, either PropInfo's result for a property name or a
 * DummyPropertyInfo for bytes that map to no property, with a byte width and a decoder that turns
 * that many bytes into the property's value. The widths add up to 28 bytes.
 */
using System;
using System.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Each value added here is a Tuple whose Item1 is the field's width in bytes and whose Item2
    /// is the decoder. Every decoder reads from index 0 of the array it is handed, so it expects
    /// only that field's own bytes.
    /// </summary>
    public class AdvertisementDataParserV18 : AdvertisementDataParser
    {
        /// <summary>
        /// BitConverter reads in the machine's byte order, so on a little-endian host the Voltage
        /// bytes 0x10 0x27 0x00 0x00 give 10000 millivolts. Single-byte fields pass the unsigned
        /// byte (0 to 255) straight on. Convert.ToBoolean maps any nonzero byte to true. First()
        /// throws on an empty array. Four entries have no decoder: the 2-byte DeviceName run and
        /// three unused runs of 1, 2 and 2 bytes.
        /// </summary>
        public AdvertisementDataParserV18()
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

            // Unused
            ScanFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(1, null));

            // FluidLevel
            ScanFields.Add(PropInfo("FluidLevel"), new Tuple<int, Func<byte[], object>>(1,
                bytes => FluidLevel.FromInt(bytes.First())));

            // BatteryAngle
            ScanFields.Add(PropInfo("BatteryAngle"), new Tuple<int, Func<byte[], object>>(1,
                bytes => Angle.FromDegrees(bytes.First())));

            // CurrentEventIndex
            ScanFields.Add(PropInfo("CurrentEventIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // LastImpactExceptionIndex
            ScanFields.Add(PropInfo("LastImpactExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // Unused
            ScanFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(2, null));

            // LastPowerExceptionIndex
            ScanFields.Add(PropInfo("LastPowerExceptionIndex"), new Tuple<int, Func<byte[], object>>(2,
                bytes => BitConverter.ToUInt16(bytes, 0)));

            // Unused
            ScanFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(2, null));

            // FirmwareVersionMajor
            ScanFields.Add(PropInfo("FirmwareVersionMajor"), new Tuple<int, Func<byte[], object>>(1,
                bytes => bytes.First()));

            // FirmwareVersionMinor
            ScanFields.Add(PropInfo("FirmwareVersionMinor"), new Tuple<int, Func<byte[], object>>(1,
                bytes => bytes.First()));

            // FirmwareVersionSubMinor
            ScanFields.Add(PropInfo("FirmwareVersionSubMinor"), new Tuple<int, Func<byte[], object>>(1,
                bytes => bytes.First()));

            // TimestampReconstructionBusy
            ScanFields.Add(PropInfo("TimestampReconstructionBusy"), new Tuple<int, Func<byte[], object>>(1,
                bytes => Convert.ToBoolean(bytes.First())));
        }
    }
}
