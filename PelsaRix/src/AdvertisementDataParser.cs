/*
 * Picks a versioned parser from the firmware version bytes at offsets 30–32 of an advertisement,
 * then decodes the raw bytes into a BatteryTrackerAdvertisement. Each field table maps a property
 * to a byte length and a converter. Parse reads AdvFields and then ScanFields back to back from
 * offset 0, setting each property by reflection. The base constructor registers the first two
 * fields, so subclass fields follow them, and every offset depends on the order in which entries
 * were added.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using Dalrador.SemVer;

namespace PelsaRix
{
	public abstract class AdvertisementDataParser
	{
        /// <summary>
        /// Offsets are not stored. Each one is the running sum of earlier lengths in enumeration
        /// order, so ManufacturerId covers bytes 0–1 and SerialNumber bytes 2–5.
        /// </summary>
        protected Dictionary<PropertyInfo, Tuple<int, Func<byte[], object>>> AdvFields = new Dictionary<PropertyInfo, Tuple<int, Func<byte[], object>>>();
        protected Dictionary<PropertyInfo, Tuple<int, Func<byte[], object>>> ScanFields = new Dictionary<PropertyInfo, Tuple<int, Func<byte[], object>>>();

        protected Func<string, PropertyInfo> PropInfo = (name) =>
        {
            return typeof(BatteryTrackerAdvertisement).GetProperty(name);
        };

        public static AdvertisementDataParser GetParser(byte[] rawData)
        {
            var currentVersion = new SemanticVersion(100, 0, 0);

            // The patch number sits at index 32, so at least 33 bytes are needed; anything shorter
            // yields no parser.
            if (rawData.Length <= 32)
            {
                return null;
            }
            var major = rawData.Skip(30).Take(1).First();
            var minor = rawData.Skip(31).Take(1).First();
            var patch = rawData.Skip(32).Take(1).First();

            var rawDataVersion = new SemanticVersion(major, minor, patch);

            // Example: bytes 1, 2, 3 at offsets 30–32 give 1.2.3. That is below 100.0.0, so it
            // gets the V18 parser if below FirmwareV19MinVersion and V19 otherwise. A major byte
            // of 100 or more yields null.
            if (rawDataVersion < BuildTimeConstants.FirmwareV19MinVersion)
            {
                return new AdvertisementDataParserV18();
            }
            else if (rawDataVersion < currentVersion)
            {
                return new AdvertisementDataParserV19();
            }

            return null;
        }

        public AdvertisementDataParser()
		{
            //Big Endian (BSD, MAC). LSB comes last. (4123 = 4141 11). UNSUPPORTED!!!!! - LSB first.
			AdvFields.Add(PropInfo("ManufacturerId"), new Tuple<int, Func<byte[], object>>(2, (bytes)=>
            {
                return bytes;
            }));

			AdvFields.Add(PropInfo("SerialNumber"), new Tuple<int, Func<byte[], object>>(4, (bytes)=>
            { 
                return Encoding.Default.GetString(bytes);
            }));
		}

        public AdvertisingDataStatus Parse(byte[] rawData, int rssi, out BatteryTrackerAdvertisement result)
        {
            result = new BatteryTrackerAdvertisement();
            var idx = 0;
            foreach (var field in AdvFields)
            {
                var length = field.Value.Item1;
                var getter = field.Value.Item2;

                var value = rawData.Skip(idx).Take(length).ToArray();
                var typedValue = getter(value);

                field.Key.SetValue(result, typedValue);

                idx += length;
            }

            foreach (var field in ScanFields)
            {
                var length = field.Value.Item1;

                // Read-only properties are not set, but their length still advances idx so that
                // later fields keep their offsets.
                if (field.Key.CanWrite)
                {
                    var getter = field.Value.Item2;

                    // Unlike AdvFields, scan fields are bounds checked. The first field that would
                    // run past the data returns Invalid, and properties already set stay on
                    // result.
                    if (rawData.Length < idx + length)
                    {
                        return AdvertisingDataStatus.Invalid;
                    }

                    var value = rawData.Skip(idx).Take(length).ToArray();
                    var typedValue = getter(value);
                    field.Key.SetValue(result, typedValue);
                }

                idx += length;
            }

            result.ReceivedAt = DateTime.UtcNow;
            result.Rssi = rssi;
            return AdvertisingDataStatus.AdvertisementAndScanResponse;
        }


	}
}
