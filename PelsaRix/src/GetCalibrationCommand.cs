/*
 * Checks the reply's payload length against DataLength and reports a mismatch as failed. On a
 * match it decodes the payload into a signed integer.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
    /// <summary>
    /// Decodes a calibration read whose payload length must equal DataLength.
    /// </summary>
    public abstract class GetCalibrationCommand : CalibrationCommand
    {
        public abstract int DataLength { get; }
        /// <summary>
        /// Ties ResponseLength to DataLength, so a subclass states its payload length once.
        /// </summary>
        protected override int ResponseLength => DataLength;
        protected abstract override byte CommandId { get; set; }
        protected override UartResponse ParseResult(IEnumerable<byte> message)
        {
            var isSuccess = true;

            // Holds the decoded value. For example, a 1-byte reply FF gives -1, and a 2-byte reply
            // FE FF gives -2 on a little-endian machine. It stays 0 when the length check fails.
            int calibrationValue = 0;

            if (message.Count() != DataLength)
            {
                isSuccess = false;
                Console.WriteLine(string.Format("ERROR: {0}: Expected DataLength = {1}, got {2}", CommandId, DataLength, message.Count()));
            }
            else
            {
                // The value is the signed 1- or 2-byte offset that SetCalibrationCommand writes.
                calibrationValue = DataLength == 1 ? (sbyte)message.First() : BitConverter.ToInt16(message.ToArray(), 0);
            }

            // A failed check still returns a response, with WasSuccessful false and
            // CalibrationValue 0.
            return new GetCalibrationResponse()
            {
                CalibrationValue = calibrationValue,
                WasSuccessful = isSuccess
            };
        }
    }
}
