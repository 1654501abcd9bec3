/*
 * Table-driven rules for judging battery readings and moving battery exceptions between states. A
 * static dictionary maps each reading type to a BatteryExceptionBehavior holding four delegates: a
 * safety test returning (safe, exception name), the initial state for a new exception, a
 * transition driven by a new reading, and a transition driven by read time. Callers look up a
 * behavior either by exact reading type or by an exception type that contains a reading type, then
 * invoke the delegates they need. Delegates that were not supplied throw NotImplementedException,
 * except the read-time one, which logs and keeps the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PelsaRix {
    public class BatteryExceptionBehavior {
        /// <summary>
        /// Returns (true, null) when the reading is within limits. Otherwise it returns false plus
        /// the exception name to raise, e.g. (false, "AVG_BATTERY_VOLTAGE_LOW").
        /// </summary>
        public Func<BatteryReading, BatteryTrackerConfiguration, Tuple<bool, string>> ReadingIsSafe;
        public Func<string, BatteryExceptionState> InitialStateFor;
        public Func<IBatteryException, BatteryReading, bool, BatteryExceptionState> UpdatedStateForReading;
        public Func<BatteryException, DateTime, BatteryExceptionState> UpdatedStateForReadTime;

        /// <summary>
        /// Shared transition table. Pending with a safe reading becomes Garbage, and Pending with
        /// an unsafe reading takes the handler's result. Ongoing stays Ongoing while readings are
        /// unsafe and becomes Resolved on a safe one. Any other state throws, as does Pending with
        /// an unsafe reading and no handler. Every entry below calls this without a handler, so for
        /// them a Pending exception given an unsafe reading throws.
        /// </summary>
        public static BatteryExceptionState StandardStateUpdateHandling(IBatteryException exception, bool readingIsSafe, Func<BatteryExceptionState> pendingAndUnsafeHandler = null) {
            switch (exception.State) {
                case BatteryExceptionState.Pending:
                    if (readingIsSafe) {
                        return BatteryExceptionState.Garbage;
                    }
                    else if (pendingAndUnsafeHandler != null) {
                        return pendingAndUnsafeHandler();
                    }
                    else {
                        throw new NotImplementedException($"No behavior defined for pending and unsafe handler for {exception.State}");
                    }
                case BatteryExceptionState.Ongoing:
                    if (!readingIsSafe) {
                        return BatteryExceptionState.Ongoing;
                    }
                    else {
                        return BatteryExceptionState.Resolved;
                    }
                default:
                    throw new NotImplementedException($"Should not be processing a Battery Exception with state {exception.State}");
            }
        }

        /// <summary>
        /// Must stay declared above batteryExceptionInfos. Static field initializers run in text
        /// order, so moving it below would put null into every dictionary entry that uses it. Its
        /// safety test always passes, and it has no initial-state or reading handler, so calling
        /// those throws NotImplementedException.
        /// </summary>
        static BatteryExceptionBehavior NoExceptionBehavior = new BatteryExceptionBehavior(
            readingIsSafe: (reading, trackerConfig) => Tuple.Create(true, (string)null),
            updatedStateForReading: null,
            updatedStateForReadTime: null
        );

        /// <summary>
        /// Keyed by reading type. Entries with a threshold test start new exceptions as Ongoing,
        /// follow StandardStateUpdateHandling and keep their state on read time. BATTERY_IMPACT and
        /// the POWER_LOSS and hardware-error entries start as Occurred and have no reading handler.
        /// The last three report unsafe for every reading, naming themselves.
        /// </summary>
        static Dictionary<string, BatteryExceptionBehavior> batteryExceptionInfos = new Dictionary<string, BatteryExceptionBehavior>() {
            { "HEARTBEAT", NoExceptionBehavior },
            {
                "AVG_BATTERY_VOLTAGE", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => {
                        // A missing reading or missing tracker configuration raises
                        // BatteryReadingParseException instead of counting as safe. The other
                        // threshold entries below repeat this guard.
                        if (reading == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an empty AVG_BATTERY_VOLTAGE reading. Not sure what to do here.");
                        }
                        if (trackerConfig == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an AVG_BATTERY_VOLTAGE reading without a tracker configuration. Not sure what to do here.");
                        }
                        // The reading value is treated as millivolts, while both configured
                        // thresholds are multiplied by 1000 before comparing. For example, an
                        // overvoltage threshold of 15 becomes 15000, so a reading of 15200 is
                        // reported as AVG_BATTERY_VOLTAGE_HIGH.
                        var asVoltage = Voltage.FromMillivolts((uint)reading.Value.Value);
                        var positiveThreshold = trackerConfig.BatteryPositiveOvervoltageThreshold * 1000;
                        var negativeThreshold = trackerConfig.BatteryPositiveUndervoltageThreshold * 1000;

                        // The high bound is tested first, and both bounds are inclusive: a reading
                        // exactly at either threshold already counts as unsafe.
                        if (asVoltage.InMillivolts >= positiveThreshold) return Tuple.Create(false, "AVG_BATTERY_VOLTAGE_HIGH");
                        if (asVoltage.InMillivolts <= negativeThreshold) return Tuple.Create(false, "AVG_BATTERY_VOLTAGE_LOW");
                        return Tuple.Create(true, (string)null);
                    },
                    initialStateFor: exceptionType => BatteryExceptionState.Ongoing,
                    updatedStateForReading: (exception, reading, readingIsSafe) => StandardStateUpdateHandling(exception, readingIsSafe),
                    updatedStateForReadTime: (exception, lastReadTime) => exception.State
                )
            }, {
                "HALF_BATTERY_VOLTAGE_IMBALANCE", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => {
                        if (reading == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an empty HALF_BATTERY_VOLTAGE_IMBALANCE reading. Not sure what to do here.");
                        }
                        if (trackerConfig == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an HALF_BATTERY_VOLTAGE_IMBALANCE reading without a tracker configuration. Not sure what to do here.");
                        }
                        // Unlike the voltage case, this threshold is not scaled, and the sign of
                        // the difference is ignored. With a threshold of 50, differences of 60 and
                        // -60 are both unsafe, while 49 passes.
                        var asVoltageDifference = VoltageDifference.FromMillivolts(reading.Value.Value);
                        var threshold = trackerConfig.HalfBatteryVoltageImbalanceThreshold;

                        if (Math.Abs(asVoltageDifference.InMillivolts) >= threshold) return Tuple.Create(false, "HALF_BATTERY_VOLTAGE_IMBALANCE");
                        return Tuple.Create(true, (string)null);
                    },
                    initialStateFor: exceptionType => BatteryExceptionState.Ongoing,
                    updatedStateForReading: (exception, reading, readingIsSafe) => StandardStateUpdateHandling(exception, readingIsSafe),
                    updatedStateForReadTime: (exception, lastReadTime) => exception.State
                )
            },
            { "BATTERY_CAPACITY_DRAIN", NoExceptionBehavior },
            { "BATTERY_CAPACITY_CHARGE", NoExceptionBehavior },
            { "BATTERY_CAPACITY_DURATIONS", NoExceptionBehavior },
            {
                "AVG_AMBIENT_TEMP", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => {
                        if (reading == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an empty AVG_AMBIENT_TEMP reading. Not sure what to do here.");
                        }
                        if (trackerConfig == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an AVG_AMBIENT_TEMP reading without a tracker configuration. Not sure what to do here.");
                        }

                        // Only an upper limit is checked. A value equal to
                        // AmbientOverTemperatureThreshold already raises AVG_AMBIENT_TEMP_HIGH.
                        var value = reading.Value;
                        var threshold = trackerConfig.AmbientOverTemperatureThreshold;
                        if (value >= threshold) return Tuple.Create(false, "AVG_AMBIENT_TEMP_HIGH");
                        return Tuple.Create(true, (string)null);
                    },
                    initialStateFor: exceptionType => BatteryExceptionState.Ongoing,
                    updatedStateForReading: (exception, reading, readingIsSafe) => StandardStateUpdateHandling(exception, readingIsSafe),
                    updatedStateForReadTime: (exception, lastReadTime) => exception.State
                )
            },
            {
                "AVG_FLUID_LEVEL", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => {
                        if (reading == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an empty AVG_FLUID_LEVEL reading. Not sure what to do here.");
                        }
                        if (trackerConfig == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an AVG_FLUID_LEVEL reading without a tracker configuration. Not sure what to do here.");
                        }

                        // Only a value of exactly 0 is unsafe and every other value passes. The
                        // configuration, though required above, plays no part in the result.
                        var value = reading.Value;
                        if (value == 0) return Tuple.Create(false, "AVG_FLUID_LEVEL_LOW");
                        return Tuple.Create(true, (string)null);
                    },
                    initialStateFor: exceptionType => BatteryExceptionState.Ongoing,
                    updatedStateForReading: (exception, reading, readingIsSafe) => StandardStateUpdateHandling(exception, readingIsSafe),
                    updatedStateForReadTime: (exception, lastReadTime) => exception.State
                )
            },
            {
                "BATTERY_ANGLE", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => {
                        if (reading == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an empty BATTERY_ANGLE reading. Not sure what to do here.");
                        }
                        if (trackerConfig == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of a BATTERY_ANGLE reading without a tracker configuration. Not sure what to do here.");
                        }

                        // Inclusive comparison: an angle equal to MaximumAngleThreshold is already
                        // unsafe.
                        var value = reading.Value;
                        var threshold = trackerConfig.MaximumAngleThreshold;
                        if (value >= threshold) return Tuple.Create(false, "BATTERY_ANGLE");
                        return Tuple.Create(true, (string)null);
                    },
                    initialStateFor: exceptionType => BatteryExceptionState.Ongoing,
                    updatedStateForReading: (exception, reading, readingIsSafe) => StandardStateUpdateHandling(exception, readingIsSafe),
                    updatedStateForReadTime: (exception, lastReadTime) => exception.State
                )
            },
            {
                "BATTERY_IMPACT", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => {
                        if (reading == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of an empty BATTERY_IMPACT reading. Not sure what to do here.");
                        }
                        if (trackerConfig == null) {
                            throw new BatteryReadingParseException($"Attempted to measure the safety of a BATTERY_IMPACT reading without a tracker configuration. Not sure what to do here.");
                        }

                        // Same inclusive comparison as the angle check. Because this entry starts
                        // at Occurred and supplies no reading handler, UpdatedStateForReading
                        // throws for impacts.
                        var value = reading.Value;
                        var threshold = trackerConfig.ImpactThreshold;
                        if (value >= threshold) return Tuple.Create(false, "BATTERY_IMPACT");
                        return Tuple.Create(true, (string)null);
                    },
                    initialStateFor: exceptionType => BatteryExceptionState.Occurred
                )
            },
            { "WATER_PRESSURE", NoExceptionBehavior },
            {
                "POWER_LOSS", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => Tuple.Create(false, "POWER_LOSS"),
                    initialStateFor: exceptionType => BatteryExceptionState.Occurred
                )
            },
            {
                "PROBE_HW_ERROR", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => Tuple.Create(false, "PROBE_HW_ERROR"),
                    initialStateFor: exceptionType => BatteryExceptionState.Occurred
                )
            },
            {
                "ACCELEROMETER_HW_ERROR", new BatteryExceptionBehavior(
                    readingIsSafe: (reading, trackerConfig) => Tuple.Create(false, "ACCELEROMETER_HW_ERROR"),
                    initialStateFor: exceptionType => BatteryExceptionState.Occurred
                )
            },
        };

        /// <summary>
        /// Exact key lookup. An unknown reading type throws NotImplementedException rather than
        /// returning null.
        /// </summary>
        public static BatteryExceptionBehavior BehaviorForType(string readingType) {
            if (batteryExceptionInfos.ContainsKey(readingType)) {
                return batteryExceptionInfos[readingType];
            }
            throw new NotImplementedException($"No behavior found to match exception type: {readingType}");
        }

        /// <summary>
        /// Matches by substring: a dictionary key contained in exceptionType is picked, so
        /// "AVG_BATTERY_VOLTAGE_HIGH" resolves to the AVG_BATTERY_VOLTAGE behavior. A null
        /// exceptionType throws NullReferenceException when Any enumerates the filter. No match
        /// throws NotImplementedException.
        /// </summary>
        public static BatteryExceptionBehavior BehaviorForExceptionType(string exceptionType) {
            var matching = batteryExceptionInfos.Where(item => exceptionType.Contains(item.Key));
            if (matching.Any()) {
                return batteryExceptionInfos[matching.First().Key];
            }
            throw new NotImplementedException($"No behavior found to match exception type: {exceptionType}");
        }

        /// <summary>
        /// Private, so behaviors come only from the static table. Only readingIsSafe is required.
        /// </summary>
        private BatteryExceptionBehavior(
            Func<BatteryReading, BatteryTrackerConfiguration, Tuple<bool, string>> readingIsSafe,
            Func<string, BatteryExceptionState> initialStateFor = null,
            Func<IBatteryException, BatteryReading, bool, BatteryExceptionState> updatedStateForReading = null,
            Func<IBatteryException, DateTime, BatteryExceptionState> updatedStateForReadTime = null
        ) {
            ReadingIsSafe = readingIsSafe;
            // Missing handlers are replaced with throwing stubs, so the delegate fields are never
            // null. A caller then gets NotImplementedException rather than NullReferenceException.
            InitialStateFor = initialStateFor ?? (exceptionType => throw new NotImplementedException());
            UpdatedStateForReading = updatedStateForReading ?? ((exception, reading, safe) => throw new NotImplementedException());
            // The read-time fallback is the only lenient default: it writes a console line and
            // returns the exception's current state unchanged.
            UpdatedStateForReadTime = updatedStateForReadTime ?? ((exception, readTime) => {
                Console.WriteLine($"No updatedStateForReadTime definition for {exception.ExceptionType}. State will remain unchanged.");
                return exception.State;
            });
        }
    }
}
