/*
 * Reads one stored event by index and rebuilds it as a typed measurement. Setup sends the index
 * and keeps it in _eventIndex, and ParseResult compares that value with the index the device
 * echoes, so Setup must run before the reply is handled. The 12-byte reply holds a timestamp, the
 * index, a metadata field and a four-byte value. The metadata selects the event definition, and
 * that definition's measurement type decides how the value is narrowed.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
    public class ReadEventLogCommand : TestManagementCommand
    {
		const int TimestampOffset         = 0;
        const int TimestampSize         = 4;

        const int EventIndexOffset        = 4;
        const int EventIndexSize        = 2;

        const int EventMetaOffset         = 6;
        const int EventMetaSize         = 2;

        const int EventDataOffset         = 8;
        const int EventDataSize         = 4;

        /// <summary>
        /// The index requested by Setup; a reply that carries a different index is failed rather
        /// than decoded.
        /// </summary>
        int _eventIndex;

		public void Setup(int eventIndex)
		{
            _eventIndex = eventIndex;

            this.BytesToSend = new byte[4];

            this.BytesToSend[0] = (byte)this.SubSystemId;
            this.BytesToSend[1] = this.CommandId;
            // Convert.ToUInt16 throws OverflowException for a negative index or one above 65535.
            // The two bytes go to positions 2 and 3 in host byte order.
            Array.Copy(BitConverter.GetBytes(Convert.ToUInt16(eventIndex)), 0, this.BytesToSend, 2, 2);
		}

        private EventData GetEvent(byte eventMeta)
        {
            // Bits 3 to 6 give the event type and bit 7 the critical flag; for example, 0x9A (1001
            // 1010) gives type 3 and critical true.
            var eventTypeByte = ((eventMeta >> 3) & 0xF);
            var criticalBit = (eventMeta & 0x80) == 0x80;

            var eventData =  BatteryTrackerEventRepository.EventInfoForId(eventTypeByte);

            eventData.IsCritical = criticalBit;

            return eventData;
        }

        protected override byte CommandId { get; set; } = (byte)UartCommandId.ReadEventLog;
        /// <summary>
        /// 4 + 2 + 2 + 4 = 12 bytes after the subsystem and command bytes.
        /// </summary>
        protected override int ResponseLength { get; } = TimestampSize + EventIndexSize + EventMetaSize + EventDataSize;
        protected override UartResponse ParseResult(IEnumerable<byte> message)
		{
            // The first four bytes are an unsigned 32-bit count handed to
            // DateTimeExt.FromUnixTime.
            var timestampResult = DateTimeExt.FromUnixTime(BitConverter.ToUInt32(
                message.Skip(TimestampOffset)
                .Take(TimestampSize)
                .ToArray(), 0));
            
            var eventIndex = BitConverter.ToUInt16(
                message.Skip(EventIndexOffset)
                .Take(EventIndexSize)
                .ToArray(), 0);

            if (eventIndex != _eventIndex)
            {
                Console.WriteLine("ERROR: Invalid Event Index. Expected {0}, Got {1}!", _eventIndex, eventIndex);
                return new ReadEventLogResponse()
                {
                    WasSuccessful = false
                };
            }

            // The metadata is read as two bytes but must fit in one: Convert.ToByte throws
            // OverflowException above 255, so only the low byte may be nonzero.
            var eventInfo = GetEvent(Convert.ToByte(BitConverter.ToUInt16(
                                                    message.Skip(EventMetaOffset)
                                                    .Take(EventMetaSize)
                                                    .ToArray(), 0)));

            var eventType = eventInfo.DataType;
            
            // A fresh measurement of the event's type receives the value. If its DataType is null,
            // it is returned without a value set.
            var eventValue = (MeasurementUnit)Activator.CreateInstance(eventType);

            if (eventValue.DataType == null)
            {
                Console.WriteLine("No data for type {0}", eventType);
            }
            else
            {
                // This creates only a default instance, so the checks below can test its runtime
                // type.
                var typedEventData = Activator.CreateInstance(eventValue.DataType);

                var uintEventData = BitConverter.ToUInt32(
                message.Skip(EventDataOffset)
                .Take(EventDataSize)
                .ToArray(), 0);
                
                // The unsigned conversions throw OverflowException when the stored value does not
                // fit the target type, for example 300 into a Byte. Signed types take the low bytes
                // as they are, so a negative value keeps its sign.
                if(typedEventData is Byte)
                {
                    typedEventData = Convert.ToByte(uintEventData);
                }
                else if(typedEventData is SByte)
                {
                    // The cast keeps the low byte; for example, 0xFFFFFFFE becomes -2.
                    typedEventData = (sbyte)uintEventData;
                }
                else if(typedEventData is UInt16)
                {
                    typedEventData = Convert.ToUInt16(uintEventData);
                }
                else if(typedEventData is UInt32)
                {
                    typedEventData = uintEventData;
                }
                else if(typedEventData is Int16)
                {
                    // The cast keeps the low two bytes; for example, 0x0000FFF6 becomes -10.
                    typedEventData = (short)uintEventData;
                }
                else if(typedEventData is Int32)
                {
                    typedEventData = (int)uintEventData;
                }
                else
                {
                    // Any other data type ends parsing with an exception instead of a response.
                    throw new Exception(string.Format("Type {0} not handled!", eventValue.DataType));
                }

                eventValue.SetValue(typedEventData);
            }
            
			// EventId comes from the repository entry rather than directly from the metadata bits.
			return new ReadEventLogResponse()
			{
				EventIndex = eventIndex,
                EventId = (byte)eventInfo.EventId,
				IsCritical = eventInfo.IsCritical,
				Timestamp = timestampResult,
				Data = eventValue,
				WasSuccessful = true
			};
		}
	}
}
