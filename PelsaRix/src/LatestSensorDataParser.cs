/*
 * Turns a raw read-latest response into a ReadLatestResponse by walking an ordered table of
 * fields. Each entry gives a byte width and a decoder, and the decoded value is set on the
 * matching property by reflection. GetParser picks the table by firmware version: the V19 layout
 * from BuildTimeConstants.FirmwareV19MinVersion upward, and V18 below that. Parse checks that the
 * first byte is the ReadLatestResponse id, then consumes bytes in the order the table is
 * enumerated. Entries whose property cannot be written still advance the offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PelsaRix
{
    public abstract class LatestSensorDataParser
    {
        /// <summary>
        /// Key is the target property; Item1 is the field's byte width and Item2 is its decoder,
        /// which is null for entries that only skip bytes. The constructors add entries in the
        /// order the bytes appear.
        /// </summary>
        protected Dictionary<PropertyInfo, Tuple<int, Func<byte[], object>>> SensorFields = new Dictionary<PropertyInfo, Tuple<int, Func<byte[], object>>> { };
        /// <summary>
        /// Type.GetProperty returns null for a name that is not a public property, and
        /// Dictionary.Add then throws on the null key, failing construction.
        /// </summary>
        protected Func<string, PropertyInfo> PropInfo = (string name) => typeof(ReadLatestResponse).GetProperty(name);

        protected LatestSensorDataParser()
        {
        }

        public static LatestSensorDataParser GetParser(Dalrador.SemVer.SemanticVersion trackerVersion)
        {
            return trackerVersion >= BuildTimeConstants.FirmwareV19MinVersion
                ? (LatestSensorDataParser)new LatestSensorDataParserV19()
                : new LatestSensorDataParserV18();
        }
    
        public ReadLatestResponse Parse(byte[] rawData)
        {
            // An empty array makes First throw instead of returning a failed response.
            var responseId = rawData.Take(1).First();
            if (responseId != (byte)CommandId.ReadLatestResponse)
            {
                Console.WriteLine("ERROR: Invalid ResponseId: {0}. Expected {1}", responseId, (byte)CommandId.ReadLatestResponse);
                return new ReadLatestResponse { WasSuccessful = false};
            }
            var response = new ReadLatestResponse();
            // The offset starts at 0, so the first table entry, 1 byte wide in both layouts,
            // covers the id byte just checked.
            int outputByteIndex = 0;
            foreach (var item in SensorFields)
            {
                var byteCount = item.Value.Item1;
                // A short buffer gives a failed response. For example, the V18 table spans
                // 1+4+4+1+1+1+1+2+4+2 = 21 bytes, so a 20-byte buffer fails at the last field.
                // Extra trailing bytes are ignored.
                if (rawData.Length < outputByteIndex + byteCount)
                {
                    return new ReadLatestResponse { WasSuccessful = false };
                }

                if (item.Key.CanWrite)
                {
                    var bytesToParse = rawData
                        .Skip(outputByteIndex)
                        .Take(byteCount)
                        .ToArray();

                    var parseFunc = item.Value.Item2;
                    var parsed = parseFunc(bytesToParse);
                    // The decoder's result must match the property type, or SetValue throws.
                    item.Key.SetValue(response, parsed);
                }
                outputByteIndex += byteCount;
            }

            response.WasSuccessful = true;

            return response;
        }
    }

    /// <summary>
    /// V18 layout: id, two 4-byte millivolt voltages, a 1-byte temperature, 1 undecoded byte, fluid
    /// level, angle, then 2 and 4 undecoded bytes, and a 2-byte event index, 21 bytes in all.
    /// </summary>
    public class LatestSensorDataParserV18 : LatestSensorDataParser
    {
        public LatestSensorDataParserV18()
        {
            SensorFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(1, null));
            SensorFields.Add(PropInfo("Voltage"), new Tuple<int, Func<byte[], object>>(
                    4,
                    (bytes) => Voltage.FromMillivolts(BitConverter.ToUInt32(bytes, 0))
                ));
            SensorFields.Add(PropInfo("HalfVoltage"), new Tuple<int, Func<byte[], object>>(
                    4,
                    (bytes) => Voltage.FromMillivolts(BitConverter.ToUInt32(bytes, 0))
                ));
            SensorFields.Add(PropInfo("AmbientTemperature"), new Tuple<int, Func<byte[], object>>(
                    1,
                    (bytes) => Temperature.FromCelsius(bytes.First())
                ));
            SensorFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(1, null));
            SensorFields.Add(PropInfo("FluidLevel"), new Tuple<int, Func<byte[], object>>(1, (bytes) => FluidLevel.FromInt(bytes.First())));
            SensorFields.Add(PropInfo("BatteryAngle"), new Tuple<int, Func<byte[], object>>(
                    1,
                    (bytes) => Angle.FromDegrees(bytes.First())
                ));
            SensorFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(2, null));
            SensorFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(4, null));
            SensorFields.Add(PropInfo("CurrentEventIndex"), new Tuple<int, Func<byte[], object>>(2, (bytes) => BitConverter.ToUInt16(bytes, 0)));
        }
    }

    /// <summary>
    /// V19 layout adds a 2-byte current after the voltages and a 2-byte water pressure before the
    /// event index, and has no undecoded bytes beyond the id, 18 bytes in all.
    /// </summary>
    public class LatestSensorDataParserV19 : LatestSensorDataParser
    {
        public LatestSensorDataParserV19()
        {
            SensorFields.Add(new DummyPropertyInfo(), new Tuple<int, Func<byte[], object>>(1, null));
            SensorFields.Add(PropInfo("Voltage"), new Tuple<int, Func<byte[], object>>(
                    4,
                    (bytes) => Voltage.FromMillivolts(BitConverter.ToUInt32(bytes, 0))
                ));
            SensorFields.Add(PropInfo("HalfVoltage"), new Tuple<int, Func<byte[], object>>(
                    4,
                    (bytes) => Voltage.FromMillivolts(BitConverter.ToUInt32(bytes, 0))
                ));

            SensorFields.Add(PropInfo("BatteryCurrent"), new Tuple<int, Func<byte[], object>>(
                    2,
                    (bytes) => Current.FromInt(BitConverter.ToUInt16(bytes, 0))
                ));

            SensorFields.Add(PropInfo("AmbientTemperature"), new Tuple<int, Func<byte[], object>>(
                    1,
                    (bytes) => Temperature.FromCelsius(bytes.First())
                ));

            SensorFields.Add(PropInfo("FluidLevel"), new Tuple<int, Func<byte[], object>>(1, (bytes) => FluidLevel.FromInt(bytes.First())));

            SensorFields.Add(PropInfo("BatteryAngle"), new Tuple<int, Func<byte[], object>>(
                    1,
                    (bytes) => Angle.FromDegrees(bytes.First())
                ));

            SensorFields.Add(PropInfo("WaterPressure"), new Tuple<int, Func<byte[], object>>(
                    2,
                    (bytes) => WaterPressure.FromMilliPsi(BitConverter.ToUInt16(bytes, 0)))
            );

            SensorFields.Add(PropInfo("CurrentEventIndex"), new Tuple<int, Func<byte[], object>>(2, (bytes) => BitConverter.ToUInt16(bytes, 0)));
        }
    }
}
