/*
 * Builds a test-management request that makes the device log a given event. Setup looks up the
 * event's definition and wraps the value in a fresh instance of that event's measurement type. It
 * then packs a timestamp, a 0xFFFF field, an event header and the value after the two header
 * bytes.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
    public class ForceEventLogCommand : TestManagementCommand
    {
        /// <summary>
        /// No retries, unlike the base default of 2.
        /// </summary>
        public override int MaxRetries { get; } = 0;

		public void Setup(DateTime timestamp, EventId eventId, object eventValue, bool critical) {
			
			var eventData =  BatteryTrackerEventRepository.EventInfoForId((byte)eventId);

			var eventMeasurementUnitCopy = (MeasurementUnit)Activator.CreateInstance(eventData.DataType);
			eventMeasurementUnitCopy.SetValue(eventValue);

			var setForceEventBytes = new List<byte>()
			{
				(byte)this.SubSystemId,
				this.CommandId
			};

			// BitConverter writes each field in host byte order. The request totals 2 + 4 + 2 + 2
			// + 4 = 14 bytes.
			setForceEventBytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(timestamp.ToUnixTime())));
			setForceEventBytes.AddRange(BitConverter.GetBytes(Convert.ToUInt16(0xFFFF)));
			setForceEventBytes.AddRange(BitConverter.GetBytes(Convert.ToUInt16(this.ProtocolHandler.CreateEventHeader(eventData.EventId, eventMeasurementUnitCopy.DataLength, critical))));
			// Convert.ToUInt32 throws OverflowException if the measurement's value is negative or
			// larger than 32 bits allow.
			setForceEventBytes.AddRange(BitConverter.GetBytes(Convert.ToUInt32(eventMeasurementUnitCopy.GetValue())));
		    
            this.BytesToSend = setForceEventBytes.ToArray();
		}

        protected override byte CommandId { get; set; } = (byte)UartCommandId.ForceEventLog;
    }
}
