/*
 * Holds the data that one test mode 2 run feeds to a tracker and turns it into the byte layouts
 * the test mode 2 commands send. Temperature, angle and voltage series are packed into one fixed
 * 130-byte block. Impact and fluid level samples are kept per time value and packed one time value
 * at a time. Setup writes the fixture's parameters and defaults for all other writable ones,
 * enters test mode, sets fluid pad thresholds and default calibrations, then exits. The
 * constructor leaves Parameters and the value lists unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// The two- and three-argument Add overloads let collection initializers list pairs or triples
    /// directly, for example { { 0, 25 }, { 10, 30 } }.
    /// </summary>
    public class TupleList<T1, T2> : List<Tuple<T1, T2>>
    {
        public void Add(T1 item, T2 item2)
        {
            Add(new Tuple<T1, T2>(item, item2));
        }
    }

    public class Tuple3List<T1, T2, T3> : List<Tuple<T1, T2, T3>>
    {
        public void Add(T1 item, T2 item2, T3 item3)
        {
            Add(new Tuple<T1, T2, T3>(item, item2, item3));
        }
    }

    public class ExpectedEvent
    {
        public EventId EventId { get; set; }
        public bool IsCritical { get; set; }
        public Type DataType { get; set; }
        public int Value { get; set; }
        public int EventTime { get; set; }

        public ExpectedEvent() { }
    }

    public partial class TestMode2Fixture
    {
        private BatteryTrackerService BatteryTrackerService { get; }
        private string TrackerSerial { get; }
        protected Dictionary<ConfigurationParameterId, int> Parameters { get; set; }
        public List<ExpectedEvent> Events { get; protected set; }

        protected TupleList<byte, byte> FluidTempValues { get; set; }
        protected TupleList<byte, byte> AmbientTempValues { get; set; }
        protected TupleList<byte, Int16> AngleValues { get; set; }
        protected TupleList<byte, UInt32> VoltageValues { get; set; }
        public Dictionary<int, Tuple3List<Int16, Int16, Int16>> ImpactValues { get; protected set; }
        public Dictionary<int, List<UInt16>> FluidLevelValues { get; protected set; }

        public TupleList<byte, byte> FluidLevelCheckpoints { get; protected set; }
        public TupleList<byte, byte> FluidTempCheckpoints { get; protected set; }
        public TupleList<byte, byte> AmbientTempCheckpoints { get; protected set; }
        public TupleList<byte, UInt32> VoltageCheckpoints { get; protected set; }
        public TupleList<byte, Int16> AngleCheckpoints { get; protected set; }

        protected UInt16 PadOn = 15000;
        protected UInt16 PadOff = 5000;
        protected UInt16 DefaultPadThreshold = 10000;

        /// <summary>
        /// Builds a new array of 86 copies of DefaultPadThreshold on every read, so each pad's
        /// request gets its own array.
        /// </summary>
        private UInt16[] DefaultFluidPadThresholds { get => Enumerable.Repeat(DefaultPadThreshold, 86).ToArray(); }

        private const int NumFluidPads = 11;

        private const int FluidTempOffset = 0;
        private const int FluidTempSize = 20;
        /// <summary>
        /// Each entry takes two bytes, Item1 then Item2, so exactly 10 entries fill the 20-byte
        /// section.
        /// </summary>
        public byte[] FluidTempBytes => FluidTempValues
                                         .SelectMany(t => new byte[] { t.Item1, Convert.ToByte(t.Item2) })
                                         .ToArray();

        private const int AmbientTempOffset = 20;
        private const int AmbientTempSize = 20;
        /// <summary>
        /// Uses the same two-byte layout as FluidTempBytes; 10 entries fill the 20-byte section.
        /// </summary>
        public byte[] AmbientTempBytes => AmbientTempValues
                                           .SelectMany(t => new byte[] { t.Item1, Convert.ToByte(t.Item2) })
                                           .ToArray();

        private const int AngleOffset = 40;
        private const int AngleSize = 40;
        public byte[] AngleBytes
        {
            get
            {
                double magnitude = 15.875;
                return AngleValues.SelectMany(a => 
                                            {
                                                byte[] b = new byte[4];
                                                byte z = a.Item1;
                                                Int16 angle = a.Item2;

                                                double angleRad = (Math.PI / (double)180) * angle;
                                                double x = 0;
                                                // Each angle becomes a vector with x 0, y equal to
                                                // 15.875·tan(angle) and a third component of 15.875,
                                                // so atan(y / 15.875) recovers the angle up to
                                                // rounding. Convert.ToSByte rounds to nearest: 45
                                                // degrees gives y = 15.875, which becomes 16, and
                                                // the third component also becomes 16. Near ±83
                                                // degrees, y leaves the sbyte range and the
                                                // conversion throws OverflowException.
                                                double y = magnitude * Math.Tan(angleRad);
                                                // ** ORDER MATTERS ** these must be listed x, y, z
                                                sbyte[] xyz = new double[] { x, y, magnitude }
                                                                    .Select(d => Convert.ToSByte(d))
                                                                    .ToArray();
                                                // Item1 goes in the first byte and the three signed
                                                // components follow, giving 4 bytes per entry, so 10
                                                // entries fill the 40-byte section; 45 degrees
                                                // yields [Item1, 0, 16, 16].
                                                b[0] = z;
                                                // BlockCopy copies the sbyte bits unchanged, so -16
                                                // is stored as 0xF0.
                                                Buffer.BlockCopy(xyz, 0, b, 1, 3);
                                                return b;
                                            })
                                  .ToArray();
            }
        }

        private const int VoltageOffset = 80;
        private const int VoltageSize = 50;
        public byte[] VoltageBytes
        {
            get
            {
                return VoltageValues
                        .SelectMany(t => 
                        {
                            byte[] b = new byte[5];
                            b[0] = t.Item1;
                            // Item1 comes first, then the UInt32 in BitConverter's byte order,
                            // which follows the machine's endianness. That gives 5 bytes per
                            // entry, so 10 entries fill the 50-byte section.
                            Array.Copy(BitConverter.GetBytes(t.Item2), 0, b, 1, 4);
                            return b;
                        })
                        .ToArray();
            }
        }

        /// <summary>
        /// 20 + 20 + 40 + 50 = 130 bytes.
        /// </summary>
        private const int TotalDataSize = 130;

        public byte[] ImpactBytesAtTime(int timeValue)
        {
            // With no impact data at all, an empty array is returned. A missing time value instead
            // falls back to the first entry the dictionary enumerates, so some data is still sent.
            if(!ImpactValues.Any())
            {
                Console.WriteLine("ERROR: No impact values to send!");
                return new byte[0];
            }
            
            if(!ImpactValues.TryGetValue(timeValue, out Tuple3List<Int16, Int16, Int16> imps))
            {
                Console.WriteLine("ERROR: No impact values exist at time value {0}!", timeValue);
                imps = ImpactValues.First().Value;
            }

            return imps.SelectMany(t => 
                        {
                            byte[] b = new byte[3];
                            // Each component is scaled so that 8000 maps to 127, then rounded away
                            // from zero: 4000 gives 63.5, which becomes 64, and -4000 gives -64.
                            // Values above 8031 round past 127 and make Convert.ToSByte throw
                            // OverflowException.
                            sbyte[] values = new Int16[] { t.Item1, t.Item2, t.Item3 }
                                                .Select(d => Convert.ToSByte(Math.Round(d * 127 / (double)8000, MidpointRounding.AwayFromZero)))
                                                .ToArray();
                            // Each triplet takes three bytes in Item1, Item2, Item3 order, with
                            // triplets packed back to back.
                            Buffer.BlockCopy(values, 0, b, 0, 3);
                            return b; 
                        })
                    .ToArray();
        }

        public byte[] FluidLevelBytesAtTime(int timeValue)
        {
            List<UInt16> padOnValues = new List<UInt16>();

            if (!FluidLevelValues.Any())
            {
                Console.WriteLine("ERROR: No fluid level values to send!");
                return new byte[0];
            }

            // Unlike ImpactBytesAtTime, a missing time value sends nothing: the list falls back to
            // empty, giving an empty array.
            if(!FluidLevelValues.TryGetValue(timeValue, out padOnValues))
            {
                Console.WriteLine("ERROR: No fluid level values exist at time value {0}!", timeValue);
                padOnValues = new List<UInt16>();
            }

            // Each pad value takes two bytes in BitConverter's machine byte order; for example,
            // 15000 becomes 0x98 0x3A on a little-endian machine.
            return padOnValues.SelectMany(t => BitConverter.GetBytes(t)).ToArray();
        }

        public byte[] TestDataBytes
        {
            get
            {
                // Each section property is rebuilt on every access, so this getter builds the four
                // arrays twice: once here and again for the copies below.
                int powerPlusData = FluidTempBytes.Length + AmbientTempBytes.Length + AngleBytes.Length + VoltageBytes.Length;
                // Only the total is checked, so each section must also be exactly its own size. A
                // section shorter than its size makes the matching Array.Copy throw
                // ArgumentException, and a longer one is cut off.
                if (powerPlusData != TotalDataSize)
                {
                    Console.WriteLine(String.Format("ERROR: Invalid fixture data length! Expected {0}, got {1}", TotalDataSize, powerPlusData));
                    return new byte[0];
                }

                // Sections sit back to back at offsets 0, 20, 40 and 80, filling all 130 bytes
                // with no gaps.
                byte[] data = new byte[TotalDataSize];
                Array.Copy(FluidTempBytes, 0, data, 0, FluidTempSize);
                Array.Copy(AmbientTempBytes, 0, data, AmbientTempOffset, AmbientTempSize);
                Array.Copy(AngleBytes, 0, data, AngleOffset, AngleSize);
                Array.Copy(VoltageBytes, 0, data, VoltageOffset, VoltageSize);
                return data;
            }
        }

        public TestMode2Fixture(BatteryTrackerService battMonService, string serial)
        {
            BatteryTrackerService = battMonService;
            TrackerSerial = serial;
        }

        /// <summary>
        /// Steps run one after another, and each step runs even when an earlier one failed, so one
        /// bad write does not skip the rest.
        /// </summary>
        public async Task<bool> Setup()
        {
            // Parameter ids are narrowed to a byte, then widened to int for the key, and values
            // are boxed to fit the object-valued map passed to WriteParameters.
            Dictionary<int, object> desiredParams = Parameters.ToDictionary(p => (int)(Byte) p.Key, p => (object) p.Value);
            // Every writable parameter the fixture does not set is written with its default, after
            // the fixture's own values, so every writable parameter ends up with a known value.
            Dictionary<int, object> otherParams = BatteryTrackerConfigurationRepository.WritableParameters
                                                    .Where(p => !Parameters.ContainsKey(p.Key))
                                                    .ToDictionary(p => (int)(Byte) p.Key, p => (object) p.Value.DefaultValue);
            var desiredParamResults = await Task.Run(() => WriteParameters(TrackerSerial, desiredParams));
            var otherParamResults = await Task.Run(() => WriteParameters(TrackerSerial, otherParams));
            bool testModeResolved = await Task.Run(() => BatteryTrackerService.TESTMODE_EnterTestMode(TrackerSerial));
            // Thresholds for pads 0 to 10 are sent concurrently, each with its own array of 86
            // default values. WhenAll returns the results in pad order.
            bool[] fluidPadResp = await Task.WhenAll(Enumerable.Range(0, NumFluidPads)
                                                               .Select(num => Task.Run(() => BatteryTrackerService.TESTMODE_SetFluidPadThresholds(TrackerSerial, num, DefaultFluidPadThresholds)))
                                                               .ToArray());
            bool calibrationsResp = await Task.Run(() => BatteryTrackerService.TESTMODE_SetDefaultCalibrations(TrackerSerial));




            // Test mode is exited even when earlier steps failed. The result of exiting is not
            // included in the returned value; the result of entering is.
            await Task.Run(() => BatteryTrackerService.TESTMODE_ExitTestMode(TrackerSerial));
            
            // All on an empty result list is true, so an empty Parameters map does not by itself
            // fail the run.
            return desiredParamResults.All(r => r.WasSuccessful) && otherParamResults.All(r => r.WasSuccessful) 
                    && testModeResolved && fluidPadResp.All(f => f) && calibrationsResp;

        }
    }
}
