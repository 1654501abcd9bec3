/*
 * Builds the request that asks a battery tracker for logged events from a start index, and decodes
 * the reply into timestamped EventReadings. A reply is a 7-byte header (response id, 16-bit first
 * index, 32-bit Unix start time) followed by packed events. Each event is a meta byte, a 16-bit
 * seconds offset from the previous event, and a payload sized by the event's MeasurementUnit.
 * ParseResponse walks the events with DecodeReading, chaining each timestamp onto the one before.
 * EncodeReading and SimulateResponse write the same layout in reverse, and ParseCommand rebuilds
 * the request through Setup.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace PelsaRix
{
	public class ReadDataCommand : BatteryTrackerCommand
	{
		/// <summary>
		/// Index requested by Setup. HandleFailure reports it as both first and last index, and
		/// SimulateResponse echoes it in the header.
		/// </summary>
		protected int _startIndex;
        public override CommandId CommandId { get; } = PelsaRix.CommandId.ReadDataCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.ReadDataResponse;
        /// <summary>
        /// Sample reply used for simulation: one critical event with id 7 and a FluidLevel of 5,
        /// stamped when the command object is created.
        /// </summary>
        public override BLEResponse DefaultBLEResponse { get; } = new ReadDataBLEResponse() 
        { 
            Events = new EventReading[] 
            { 
                new EventReading() { EventID = 7, Data = FluidLevel.FromInt(5), IsCritical = true, Timestamp = DateTime.UtcNow } 
            }
        };

		public void Setup(int startIndex)
		{
			_startIndex = startIndex;
            // Only two of the int's four bytes are sent. On a little-endian host these are the low
            // 16 bits, so 300 goes out as 0x2C, 0x01, and higher bits are dropped.
            var startBytes = BitConverter.GetBytes(_startIndex);

			BytesToSend = new byte[] 
            { 
                (byte)CommandId, 
                startBytes[0],
                startBytes[1],
            };
		}

        private EventData DecodeEvent(byte eventMeta)
        {
            // Meta byte layout is [critical bit 7][id bits 3–6][length bits 0–2]. For example,
            // 0xB9 gives id (185 >> 3) & 15 = 7, with the critical bit set and a length of 1.
            var eventId = (eventMeta >> 3) & 15;
            var evt = BatteryTrackerEventRepository.EventInfoForId(eventId);
            var isCritical = (eventMeta & 128) == 128;

            // An id missing from the repository throws; ParseResponse catches this, stops, and
            // keeps only the readings decoded before it.
            if (evt == null)
            {
                throw new Exception(string.Format("Event Info is null! Received EventMeta = {0}", eventMeta));
            }

            return new EventData()
            {
                DataType = evt.DataType,
                EventId = evt.EventId,
                EventName = evt.EventName,
                IsCritical = isCritical
            };
        }

        private EventReading DecodeReading(DateTime startTimestamp, byte[] rawData)
        {
            var evt = DecodeEvent(rawData.Skip(EventDecode.EventMetaOffset).First());
            // Low three bits of the meta byte hold the payload size the device declares, checked
            // below against the size of the unit's value type.
            var receivedDataLength = rawData.Take(1).First() & 7;
            var secondsSinceLastEvent = (ushort) 0;

            try
            {
                // Throws when fewer than two bytes follow the meta byte; that case becomes a null
                // reading, which ParseResponse treats as the end of parsing.
                secondsSinceLastEvent = BitConverter.ToUInt16(rawData
                    .Skip(EventDecode.SecondsSinceLastEventOffset)
                    .Take(EventDecode.SecondsSinceLastEventSize).ToArray(), 0);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: Caught exception decoding SecondsSinceStart: " + ex.Message);
                return null;
            }

            // The offset is relative to the previous reading's time. The caller passes that time
            // in, starting from the header timestamp.
            var timestamp = startTimestamp.AddSeconds(secondsSinceLastEvent);
            var dataType = evt.DataType;

            // The event's DataType must be a MeasurementUnit subclass with a parameterless
            // constructor; that instance's own DataType then says which primitive to read.
            var data = (MeasurementUnit)Activator.CreateInstance(dataType);

            if (data.DataType != null)
            {
                // Starts as the default zero of the wire type, which is what SetValue receives
                // when the message ends right after the time offset.
                var dataValue = Activator.CreateInstance(data.DataType);

                if (rawData.Length > EventDecode.EventDataOffset)
                {
                    // Marshal.SizeOf of the boxed primitive gives 1 for byte and sbyte, 2 for
                    // ushort and short, and 4 for uint and int. A declared length that differs
                    // throws and stops the parse.
                    var expectedBytes = System.Runtime.InteropServices.Marshal.SizeOf(dataValue);
                    if (receivedDataLength != expectedBytes)
                    {
                        throw new Exception(string.Format("Got an unexpected number of data bytes for a {0} reading. Expected {1}, got {2}",
                                                          dataType.ToString(), expectedBytes, receivedDataLength));

                    }
                    if (dataValue is byte)
                    {
                        dataValue = rawData.Skip(EventDecode.EventDataOffset).First();
                    }
                    else if (dataValue is sbyte)
                    {
                        dataValue = (sbyte)rawData.Skip(EventDecode.EventDataOffset).First();
                    }
                    else if (dataValue is ushort)
                    {
                        // Multi-byte payloads use BitConverter in host byte order, matching how
                        // EncodeReading writes them.
                        dataValue = BitConverter.ToUInt16(rawData.Skip(EventDecode.EventDataOffset).Take(2).ToArray(), 0);
                    }
                    else if (dataValue is uint)
                    {
                        dataValue = BitConverter.ToUInt32(rawData.Skip(EventDecode.EventDataOffset).Take(4).ToArray(), 0);
                    }
                    else if (dataValue is short)
                    {
                        dataValue = BitConverter.ToInt16(rawData.Skip(EventDecode.EventDataOffset).Take(2).ToArray(), 0);
                    }
                    else if (dataValue is int)
                    {
                        dataValue = BitConverter.ToInt32(rawData.Skip(EventDecode.EventDataOffset).Take(4).ToArray(), 0);
                    }
                    else
                    {
                        throw new Exception(string.Format("Type {0} not handled!", data.DataType));
                    }
                }
                else
                {
                    Console.WriteLine("ERROR: No data for type {0}", dataType);
                }

                data.SetValue(dataValue);
            }

            var eventReading = new EventReading()
            {
                EventID = (byte)evt.EventId,
                IsCritical = evt.IsCritical,
                Timestamp = timestamp,
                Data = data
            };

            return eventReading;   
        }
	
        /// <summary>
        /// Inheritors can handle keeping track of failures here.
        /// </summary>
        protected override void HandleFailure()
        {
            Console.WriteLine("Setting error result for ReadDataCommand");

            // A failed read reports FirstIndex and LastIndex both equal to the requested index,
            // with no readings.
            SetResult(new ReadDataResponse()
            { 
                FirstIndex = _startIndex, 
                LastIndex = _startIndex, 
                WasSuccessful = false 
            });
        }

        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            // The payload carries the start index as two bytes in host order, the same two bytes
            // Setup places after the command id.
            if (payload.Length < 2)
            {
                Console.WriteLine(string.Format("ERROR: {0}: Expected payload length 2, got {1}", GetType().Name, payload.Length));
                return null;
            }

            var startIndex = Convert.ToInt32(BitConverter.ToUInt16(payload, 0));
            Setup(startIndex);
            return this;
        }

        protected override Response ParseResponse(byte[] message)
        {
            var eventReadings = new List<EventReading>();
            Exception readDataException = null;

            // Read before the length check, so the message needs at least one byte, because First
            // throws on an empty sequence.
            var commandId = message.Skip(ReadDataResponseDecode.CommandOffset).Take(ReadDataResponseDecode.CommandSize).First();

            //Ran out of data token. No more data to be had...
            if (message.Length < ReadDataResponseDecode.FirstEventOffset)
            {
                // A reply shorter than the 7-byte header counts as successful with no readings,
                // and the response id is not checked.
                return new ReadDataResponse()
                {
                    WasSuccessful = true
                };
            }
                

            if (commandId != (byte)ResponseId)
            {
                var errorMessage = string.Format("ERROR: Invalid ResponseId: {0}. Expected {1}", commandId, (byte)ResponseId);
                Console.WriteLine(errorMessage);
                return new ReadDataResponse()
                {
                    WasSuccessful = false,
                    Exception = new ApplicationException(errorMessage)
                };
            }

            var firstIndex = BitConverter.ToUInt16(message
                .Skip(ReadDataResponseDecode.StartIndexOffset)
                .Take(ReadDataResponseDecode.StartIndexSize).ToArray(), 0);

            // Starts one below firstIndex and rises once per decoded reading. For example, three
            // readings from index 10 give LastIndex 12, and none gives 9.
            var lastIndex = firstIndex - 1;

            var firstTimestamp = BitConverter.ToUInt32(message
                .Skip(ReadDataResponseDecode.StartIndexTimestampOffset)
                .Take(ReadDataResponseDecode.StartIndexTimestampSize).ToArray(), 0).FromUnixTime();

            var startTimestamp = firstTimestamp;

            //The last 2 bytes of any message contain the command and status code of the message itself. 
            //[command][status]
            for (int i = ReadDataResponseDecode.FirstEventOffset; i < (message.Length - 1); )
            {

                EventReading reading;
                try
                {
                    reading = DecodeReading(startTimestamp, message.Skip(i).ToArray());
                    // Moves the time base forward so the next reading's offset is added to this
                    // reading's timestamp.
                    startTimestamp = reading?.Timestamp ?? startTimestamp;
                }
                catch (Exception ex)
                {
                    // Any decoding error stops the loop, but readings already collected are still
                    // returned, with WasSuccessful true and the error in Exception.
                    readDataException = ex;
                    break;
                }

                if (reading == null)
                {
                    Console.WriteLine("WARNING: Got null reading. Skipping...");
                    readDataException = new ApplicationException("Failed to parse reading");
                    break;
                }
                
                eventReadings.Add(reading);

                //Next index is calculated with the current reading started index + its event meta size + seconds since last size + data length.
                i += reading.Data.DataLength + 
                    EventDecode.SecondsSinceLastEventSize +
                    EventDecode.EventMetaLength;

                // The stride uses the unit's DataLength, not the three-bit length in the meta
                // byte. For example, a FluidLevel event at offset 7 spans bytes 7–10, so the next
                // starts at 11, while a NoMeasurement event takes 3 bytes.
                lastIndex++;
            }

            return new ReadDataResponse()
            {
                FirstIndex = firstIndex,
                LastIndex = lastIndex,
                Readings = eventReadings,
                Exception = readDataException,
                WasSuccessful = true
            };
        }

        /// <summary>
        /// Returns a byte consisting of information about an EventReading.
        /// [isCritical 1 bit][eventId 4-bits][dataLength 3-bits]
        /// </summary>
        /// <returns>The event.</returns>
        /// <param name="evt">Evt.</param>
        private byte EncodeEvent(EventData evt)
        {
            // For example, critical, id 7 and a 1-byte FluidLevel give 0x80 | 0x38 | 0x01 = 0xB9,
            // the inverse of DecodeEvent. The id must fit in 4 bits and DataLength in 3 to stay
            // within their fields.
            var isCriticalMask = (byte)(Convert.ToByte(evt.IsCritical) << 7);
            var idMask = (byte)((byte)evt.EventId << 3);
            var dataMask = Convert.ToByte(((MeasurementUnit)Activator.CreateInstance(evt.DataType)).DataLength);

            return (byte)(isCriticalMask | idMask | dataMask);
        }

        /// <summary>
        /// Takes an EventReading and encodes it as bytes.
        /// [EventMeta = 1 byte][secondsSinceStart = 2 bytes][EventDataLength = length of reading]
        /// </summary>
        /// <returns>The reading.</returns>
        /// <param name="startTimestamp">Start timestamp.</param>
        /// <param name="reading">Reading.</param>
        private byte[] EncodeReading(DateTime startTimestamp, EventReading reading)
        {
            // The buffer holds the meta byte, the 2-byte seconds offset and the payload, in the
            // order DecodeReading reads them.
            var data = new byte[EventDecode.EventMetaLength + EventDecode.SecondsSinceLastEventSize + reading.Data.DataLength];

            //create the event...
            var evt = BatteryTrackerEventRepository.EventInfoForId(reading.EventID);
            // Criticality comes from the reading and is written onto the repository's EventData
            // before encoding.
            evt.IsCritical = reading.IsCritical;
            var evtByte = EncodeEvent(evt);

            // The offset is from the previous event's time, as DecodeReading chains them, in the
            // two unsigned bytes it reads, so Convert.ToUInt16 throws on gaps above 65535 seconds.
            var secondsBytes = BitConverter.GetBytes(Convert.ToUInt16((reading.Timestamp - startTimestamp).TotalSeconds));

            var valueBytes = new byte[reading.Data.DataLength];
            var dataType = reading.Data.DataType;
            // GetValue must return a box of exactly DataType, because each branch unboxes with a
            // direct cast; a mismatch throws InvalidCastException.
            if (dataType == typeof(byte))
            {
                valueBytes[0] = (byte)(reading.Data.GetValue());
            }
            else if (dataType == typeof(sbyte))
            {
                Buffer.BlockCopy(new sbyte[] { (sbyte) reading.Data.GetValue() }, 0, valueBytes, 0, 1);
            }
            else if (dataType == typeof(ushort))
            {
                Array.Copy(BitConverter.GetBytes((ushort)reading.Data.GetValue()), 0, valueBytes, 0, reading.Data.DataLength);
            }
            else if (dataType == typeof(uint))
            {
                Array.Copy(BitConverter.GetBytes((uint)reading.Data.GetValue()), 0, valueBytes, 0, reading.Data.DataLength);
            }
            else if (dataType == typeof(short))
            {
                Array.Copy(BitConverter.GetBytes((short)reading.Data.GetValue()), 0, valueBytes, 0, reading.Data.DataLength);
            }
            else if (dataType == typeof(int))
            {
                Array.Copy(BitConverter.GetBytes((int)reading.Data.GetValue()), 0, valueBytes, 0, reading.Data.DataLength);
            }
            else
            {
                // An unknown type leaves the payload as DataLength zero bytes.
                Console.WriteLine("ERROR: Unhandled dataType: {0}", dataType.Name);
            }

            data[EventDecode.EventMetaOffset] = evtByte;
            Array.Copy(secondsBytes, 0, data, EventDecode.SecondsSinceLastEventOffset, EventDecode.SecondsSinceLastEventSize);
            Array.Copy(valueBytes, 0, data, EventDecode.EventDataOffset, reading.Data.DataLength);

            return data;
        }

        public override byte[] SimulateResponse(BLEResponse response)
        {
            var readDataResponse = (ReadDataBLEResponse)response;

            // The header time is the earliest event time, or now if there are no events. Events
            // are still encoded in list order, so an event more than a second earlier than the one
            // before it makes Convert.ToUInt16 throw.
            var firstTimestamp = readDataResponse.Events
                                                 .OrderBy(e => e.Timestamp)
                                                 .FirstOrDefault()?.Timestamp ?? DateTime.UtcNow;

            //best guess on sane lengths
            var length = ReadDataResponseDecode.FirstEventOffset +
                         (EventDecode.EventMetaLength + EventDecode.SecondsSinceLastEventSize) * readDataResponse.Events.Count() +
                         readDataResponse.Events.Select(e => e.Data.DataLength).Sum();

            // The length is the 7-byte header plus 3 bytes per event plus each payload, so one
            // FluidLevel event gives 7 + 3 + 1 = 11 bytes.
            var value = new byte[length];

            value[ReadDataResponseDecode.CommandOffset] = (byte)ResponseId;
            // The start index is written as a 16-bit short and the time as 32-bit Unix seconds,
            // matching the header fields ParseResponse reads.
            Array.Copy(BitConverter.GetBytes((short)_startIndex), 0, value, ReadDataResponseDecode.StartIndexOffset, ReadDataResponseDecode.StartIndexSize);
            Array.Copy(BitConverter.GetBytes((int)firstTimestamp.ToUnixTime()), 0, value, ReadDataResponseDecode.StartIndexTimestampOffset, ReadDataResponseDecode.StartIndexTimestampSize);

            var eventsIdx = ReadDataResponseDecode.FirstEventOffset;
            var previousTimestamp = firstTimestamp;
            foreach (var evt in readDataResponse.Events)
            {
                var eventBytes = EncodeReading(previousTimestamp, evt);
                // Each event's offset is measured from the previous event, mirroring how
                // ParseResponse chains timestamps.
                previousTimestamp = evt.Timestamp;
                Array.Copy(eventBytes, 0, value, eventsIdx, eventBytes.Count());
                eventsIdx += eventBytes.Count();
            }

            return value;
        }

        /// <summary>
        /// Byte layout of the reply header: command at 0, first index at 1–2, start time at 3–6,
        /// events from 7.
        /// </summary>
        protected class ReadDataResponseDecode
        {
            public static int CommandOffset = 0;
            public static int CommandSize = 1;

            public static int StartIndexOffset = 1;
            public static int StartIndexSize = 2;

            public static int StartIndexTimestampOffset = 3;
            public static int StartIndexTimestampSize = 4;

            public static int FirstEventOffset = 7;
        }

        /// <summary>
        /// Byte layout within one event, relative to its start: meta at 0, seconds offset at 1–2,
        /// payload from 3.
        /// </summary>
        protected class EventDecode
        {
            public static int EventMetaOffset = 0;
            public static int EventMetaLength = 1;

            public static int SecondsSinceLastEventOffset = 1;
            public static int SecondsSinceLastEventSize = 2;

            public static int EventDataOffset = 3;
        }
    }
}
