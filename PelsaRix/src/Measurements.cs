/*
 * Wraps one raw integer per measurement kind and exposes it in unit-specific forms such as
 * millivolts, Celsius, mG or radians. Each type reports its wire primitive and byte count through
 * DataType and DataLength; the event encoder and decoder use these to pick a byte conversion and
 * to step between readings. SetValue converts a boxed number to the stored width, GetValue returns
 * it boxed at exactly that type, and GetIntValue widens it to int.
 */
using System;
using System.Linq;


namespace PelsaRix
{
    public abstract class MeasurementUnit
    {
        /// <summary>
        /// Expects an initialized value to be passed...
        /// </summary>
        /// <param name="val">Value.</param>
        public abstract void SetValue(object val);

        /// <summary>
        /// Gets the underlying measurement value. Caller must cast.
        /// </summary>
        /// <returns>The value.</returns>
        public abstract object GetValue();
        
        /// <summary>
        /// Gets the value of the measurement as an int, if applicable.
        /// </summary>
        /// <returns>The int value.</returns>
        public abstract int? GetIntValue();

        /// <summary>
        /// Use these to do converion to the correct data type for data transfer purposes.
        /// </summary>
        /// <value>The type of the data.</value>
        public virtual Type DataType { get; }
        /// <summary>
        /// DataType and DataLength default to null and 0 unless overridden. The event decoder skips
        /// payload decoding when DataType is null, and the reading stride then covers only the
        /// header bytes.
        /// </summary>
        public virtual int DataLength { get; }
    }

    /// <summary>
    /// Payload-free unit: SetValue ignores its argument and both getters return null, so an event
    /// carrying it occupies only its meta and time bytes.
    /// </summary>
    public class NoMeasurement : MeasurementUnit
    {
        public override void SetValue(object val) { }
        public override object GetValue() { return null; }
        public override int? GetIntValue() { return null; }
    }

    public class Voltage : MeasurementUnit
    {
        private uint _millivolts;

        public static Voltage FromMillivolts(uint millivolts)
        {
            return new Voltage() { InMillivolts = millivolts };
        }

        public override void SetValue(object val)
        {
            // Convert.ToUInt32 accepts any convertible boxed number but throws OverflowException
            // for negatives or values above uint.MaxValue.
            _millivolts = Convert.ToUInt32(val);
        }

        public override object GetValue()
        {
            return _millivolts;
        }

        public override int? GetIntValue()
        {
            return (int)_millivolts;
        }

        public uint InMillivolts
        {
            get { return _millivolts; }
            set { _millivolts = value; }
        }

        public override Type DataType { get; } = typeof(uint);
        public override int DataLength { get; } = 4;
    }

    public class Temperature : MeasurementUnit
    {
        private sbyte _degreesCelsius;

        public int InCelsius { get { return Convert.ToInt32(_degreesCelsius); } }
        public double InFahrenheit { get { return InCelsius * 1.8 + 32.0; } }

        /// <summary>
        /// The byte is reinterpreted as a signed two's-complement value, so 246 becomes -10 °C,
        /// which InFahrenheit reports as 14.0.
        /// </summary>
        public static Temperature FromCelsius(byte degreesCelsius)
        {
            Temperature reading = new Temperature();
            reading.SetValue((sbyte)degreesCelsius);
            return reading;
        }

        public override void SetValue(object val)
        {
            // Accepts -128 to 127. Convert.ToSByte throws OverflowException outside that range,
            // including for a boxed byte above 127.
            _degreesCelsius = Convert.ToSByte(val);
        }

        /// <summary>
        /// Boxed as sbyte, and the encoder unboxes it with a direct (sbyte) cast, so the stored
        /// type must stay sbyte.
        /// </summary>
        public override object GetValue()
        {
            return _degreesCelsius;
        }

        public override int? GetIntValue()
        {
            return InCelsius;
        }

        public override Type DataType { get; } = typeof(sbyte);
        public override int DataLength { get; } = 1;
    }

    public class FluidLevel : MeasurementUnit
    {
        private byte _level;

        public int IntValue
        {
            get
            {
                return Convert.ToInt32(_level);
            }
            set
            {
                // Levels must be 0–255; Convert.ToByte throws OverflowException otherwise.
                _level = Convert.ToByte(value);
            }
        }

        /// <summary>
        /// Goes through IntValue, so the same 0–255 range check applies.
        /// </summary>
        public static FluidLevel FromInt(int level)
        {
            return new FluidLevel() { IntValue = level };
        }
            
        public override void SetValue(object val)
        {
            _level = Convert.ToByte(val);
        }

        public override object GetValue()
        {
            return _level;
        }

        public override int? GetIntValue()
        {
            return IntValue;
        }

        public override Type DataType { get; } = typeof(byte);
        public override int DataLength { get; } = 1;
    }

    public class Angle : MeasurementUnit
    {
        private byte _angle;

        public int InDegrees
        {
            get
            {
                return Convert.ToInt32(_angle);
            }
            set
            {
                _angle = Convert.ToByte(value);
            }
        }

        public double InRadians
        {
            get
            {
                // Multiplies by π/180; for example, 90 degrees gives about 1.5708 radians. Only
                // 0–255 whole degrees can be stored.
                return 0.017453292519943295 * _angle;
            }
        }

        public static Angle FromDegrees(int angle)
        {
            Angle reading = new Angle();
            reading.InDegrees = angle;
            return reading;
        }
        
        public override void SetValue(object val)
        {
            _angle = Convert.ToByte(val);
        }

        /// <summary>
        /// Boxed as byte to match DataType, so the encoder's (byte) cast succeeds.
        /// </summary>
        public override object GetValue()
        {
            return _angle;
        }

        public override int? GetIntValue()
        {
            return InDegrees;
        }

        public override Type DataType { get; } = typeof(byte);
        public override int DataLength { get; } = 1;
    }

    public class HardwareError : MeasurementUnit 
    {
        private ushort _errors;

        public int IntValue
        {
            get
            {
                return Convert.ToInt32(_errors);
            }
            set
            {
                _errors = Convert.ToUInt16(value);
            }
        }

        public static HardwareError FromBytes(byte[] errors)
        {
            // Reads the first two bytes in the host's byte order, so on a little-endian host
            // {0x01, 0x02} gives 0x0201 = 513. Fewer than two bytes makes BitConverter throw.
            ushort val = BitConverter.ToUInt16(errors, 0);
            var hardwareErrors = new HardwareError();
            hardwareErrors.IntValue = Convert.ToInt32(val);

            return hardwareErrors;
        }

        public override void SetValue(object val)
        {
            _errors = Convert.ToUInt16(val);
        }

        public override object GetValue()
        {
            return _errors;
        }

        public override int? GetIntValue()
        {
            return IntValue;
        }

        public override Type DataType { get; } = typeof(ushort);
        public override int DataLength { get; } = 2;
    }

    public class Impact : MeasurementUnit
    {
        private ushort _impact;

        /// <summary>
        /// Stored as unsigned milli-g, 0–65535, and the setter throws OverflowException outside
        /// that range. InGs divides by 1000, so 1500 mG reads as 1.5.
        /// </summary>
        public int InMGs
        {
            get
            {
                return Convert.ToInt32(_impact);
            }
            set
            {
                _impact = Convert.ToUInt16(value);
            }
        }

        //16 bit value in data sheet is +/- 128 so use decimal for ease
        public double InGs { get { return _impact / 1000.0; } }  

        public static Impact FromMGs(int mgs)
        {
            return new Impact() { InMGs = mgs };
        }

        public override void SetValue(object val)
        {
            _impact = Convert.ToUInt16(val);
        }

        public override object GetValue()
        {
            return _impact;
        }

        public override int? GetIntValue()
        {
            return InMGs;
        }

        public override Type DataType { get; } = typeof(ushort);
        public override int DataLength { get; } = 2;
    }

    public class Capacity : MeasurementUnit
    {
        private uint _capacity;
        public int InAmpMinutes
        {
            get
            {
                // The field is a uint, so Convert.ToInt32 throws OverflowException if SetValue
                // stored more than int.MaxValue.
                return Convert.ToInt32(_capacity);
            }
            set
            {
                _capacity = Convert.ToUInt32(value);
            }
        }

        public static Capacity FromInt(int capacity)
        {
            return new Capacity() { InAmpMinutes = capacity };
        }

        public override void SetValue(object val)
        {
            _capacity = Convert.ToUInt32(val);
        }

        public override object GetValue()
        {
            return _capacity;
        }

        public override int? GetIntValue()
        {
            return InAmpMinutes;
        }

        public override Type DataType { get; } = typeof(uint);
        public override int DataLength { get; } = 4;
    }

    public class Current : MeasurementUnit
    {
        private ushort _current;
        public int InAmps
        {
            get
            {
                return Convert.ToInt32(_current);
            }
            set
            {
                // Amps are stored unsigned in 16 bits, so the setter accepts 0–65535 and throws
                // OverflowException otherwise.
                _current = Convert.ToUInt16(value);
            }
        }

        public static Current FromInt(int current)
        {
            return new Current() { InAmps = current };
        }

        public override void SetValue(object val)
        {
            _current = Convert.ToUInt16(val);
        }

        public override object GetValue()
        {
            return _current;
        }

        public override int? GetIntValue()
        {
            return InAmps;
        }

        public override Type DataType { get; } = typeof(ushort);
        public override int DataLength { get; } = 2;
    }

    public class VoltageDifference : MeasurementUnit
    {
        /// <summary>
        /// Signed, unlike Voltage, so a negative difference round-trips; its wire form is a 4-byte
        /// int.
        /// </summary>
        private int _millivolts;

        public static VoltageDifference FromMillivolts(int millivolts)
        {
            return new VoltageDifference() { InMillivolts = millivolts };
        }

        public override void SetValue(object val)
        {
            _millivolts = Convert.ToInt32(val);
        }

        public override object GetValue()
        {
            return _millivolts;
        }

        public override int? GetIntValue()
        {
            return _millivolts;
        }

        public int InMillivolts
        {
            get { return _millivolts; }
            set { _millivolts = value; }
        }

        public override Type DataType { get; } = typeof(int);
        public override int DataLength { get; } = 4;
    }

    public class CapacityDurations : MeasurementUnit
    {
        /// <summary>
        /// Two 16-bit durations packed into one uint: DrainDuration is the first two bytes in
        /// memory order and ChargeDuration the next two.
        /// </summary>
        private uint rawValue;

        public override int? GetIntValue()
        {
            return (int)rawValue;
        }

        public override object GetValue()
        {
            return rawValue;
        }

        public override void SetValue(object val)
        {
            // Uses an unboxing cast, so val must be a boxed uint exactly; a boxed int or long
            // throws InvalidCastException, unlike the Convert-based setters. The event decoder
            // passes a boxed uint for uint-typed units.
            rawValue = (uint)val; 
        }

        public ushort DrainDuration
        { 
            // On a little-endian host, rawValue 0x00050003 gives bytes 03 00 05 00, so
            // DrainDuration is 3 and ChargeDuration is 5. On a big-endian host the two halves
            // swap.
            get { return BitConverter.ToUInt16(BitConverter.GetBytes(rawValue).Skip(0).Take(2).ToArray(), 0); }
        }

        public ushort ChargeDuration
        { 
            get { return BitConverter.ToUInt16(BitConverter.GetBytes(rawValue).Skip(2).Take(2).ToArray(), 0); }
        }

        public override Type DataType { get; } = typeof(uint);
        public override int DataLength { get; } = 4;
    }

    public class WaterPressure : MeasurementUnit 
    {
        /// <summary>
        /// Milli-psi in 16 unsigned bits, so 0–65535, at most 65.535 psi; values outside that range
        /// throw OverflowException.
        /// </summary>
        private ushort rawValue;
        public int InMilliPsi 
        { 
            get { return Convert.ToInt32(rawValue); }
            set { rawValue = Convert.ToUInt16(value); }
        }

        public static WaterPressure FromMilliPsi(int mPsi) 
        {
            return new WaterPressure() { InMilliPsi = mPsi };
        }

        public override int? GetIntValue()
        {
            return InMilliPsi;
        }
        public override object GetValue()
        {
            return rawValue;
        }
        public override void SetValue(object val)
        {
            rawValue = Convert.ToUInt16(val);
        }

        public override Type DataType { get; } = typeof(ushort);
        public override int DataLength { get; } = 2;
    }
}
