/*
 * Frames and unframes packets for a byte-oriented serial link. A packet is the start byte 0xA5, a
 * data length, a subsystem byte, a command byte, that many data bytes and a checksum, so it is
 * always five bytes longer than its data. Split turns an outgoing subsystem, command and data
 * stream into one or more such packets. ParseAll walks a received buffer packet by packet through
 * Parse. RaptorUartProtocolHandler keeps the responses from the latest buffer, reports whether all
 * were valid, and joins their payloads into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
    public class UARTPacketResponse : PacketResponse
    {
        public bool Valid { get; set; }
    }

    public class RaptorUARTPacketDecoder : PacketDecoder
    {
        public override int HeaderSize { get; } = 2; //Just the Start byte and Payload length
        public override int PacketPayloadSize { get; set; } = 250;
        public override byte StartByte { get; } = 0xA5;

        /// <summary>
        /// The overhead is start, length, subsystem, command and checksum, so every frame is data
        /// length plus 5; for example, 3 data bytes make an 8-byte frame.
        /// </summary>
        private const int PacketOverhead = 5;
        private const int PayloadLengthOffset = 1;
        private const int SubSystemObjectOffset = 2;
        private const int CommandOffset = 3;
        private const int DataOffset = 4;

        /// <summary>
        /// Checks run in this order: minimum length, start byte, declared length, checksum. The
        /// first two failures return an invalid response with no payload. A bad declared length
        /// returns an empty payload, and a bad checksum keeps the decoded payload; both are marked
        /// invalid.
        /// </summary>
        public override PacketResponse Parse(byte[] rawPayload)
        {
            bool valid = true;
            IEnumerable<byte> finalPayload = new List<byte>();

            //Assert payload length
            if (rawPayload.Length < PacketOverhead)
            {
                Console.WriteLine("ERROR: Invalid packet length ({0})", rawPayload.Length);
                valid = false;
            }

            //Assert Start Byte
            if (rawPayload[0] != this.StartByte)
            {
                Console.WriteLine("ERROR: Didn't find start byte");
                valid = false;
            }

            if (valid)
            {
                byte overallDataLength = rawPayload[PayloadLengthOffset];
                //Assert length.
                if (rawPayload.Length != PacketOverhead + overallDataLength)
                {
                    Console.WriteLine("ERROR: Invalid length. Expected {0}, Got {1}", PacketOverhead + overallDataLength, rawPayload.Length);
                    valid = false;
                }

                //Parse remainder of payload
                if (valid)
                {
                    // The checksum covers the length byte, subsystem, command and data, which is
                    // everything between the start byte and the checksum itself.
                    IEnumerable<byte> contents = rawPayload.Skip(PayloadLengthOffset).Take(overallDataLength + 3); //Skip start and legnth, take all other bytes except the CRC

                    byte givenCrc = rawPayload.Last();
                    byte computedCrc = ComputeChecksum(contents);
                    //Assert CRC
                    if (givenCrc != computedCrc)
                    {
                        Console.WriteLine("ERROR: Failed CRC! Expected {0}, Got {1}", computedCrc, givenCrc);
                        valid = false;
                    }

                    // The returned payload therefore begins with the subsystem and command bytes,
                    // followed by the data.
                    finalPayload = contents.Skip(1); //No need to return the Length byte (for now?)
                }

                // MessageLength is the data length plus the subsystem and command bytes; for
                // example, 3 data bytes give 5.
                UARTPacketResponse packetResponse = new UARTPacketResponse()
                {
                    MessageLength = overallDataLength + 2,
                    Payload = finalPayload.ToArray(),
                    Valid = valid
                };

                return packetResponse;
            }

            return new UARTPacketResponse() { Valid = false };
        }

        /// <summary>
        /// The first two input bytes are taken as subsystem and command and repeated in every
        /// packet, so the input needs at least two bytes or ElementAt throws. Only the remaining
        /// bytes are passed to Chunk with PacketPayloadSize, and each resulting piece is framed
        /// separately.
        /// </summary>
        public override IEnumerable<byte[]> Split(IEnumerable<byte> bytesToSplit)
        {
            byte subSystem = bytesToSplit.ElementAt(0);
            byte command = bytesToSplit.ElementAt(1);
            IEnumerable<byte> rest = bytesToSplit.Skip(2);
            IEnumerable<byte[]> result = PacketDecoder.Chunk(rest.ToArray(), PacketPayloadSize);

            //Big hack to ensure an empty request can be sent and things don't break.
            if (rest.Count() == 0)
                return new List<byte[]>() { WrapPayload(rest.ToArray(), subSystem, command) };


            // Select is lazy, so the packets are framed only when the caller enumerates the
            // result.
            return result.Select(payload => WrapPayload(payload, subSystem, command));
        }

        private byte[] WrapPayload(byte[] payload, byte subSystem, byte command)
        {
            int middleLength = payload.Count();
            byte[] wrapped = new byte[middleLength + PacketOverhead];
            wrapped[0] = StartByte;
            // Convert.ToByte throws OverflowException above 255, and the default PacketPayloadSize
            // of 250 stays under that limit.
            wrapped[PayloadLengthOffset] = Convert.ToByte(middleLength);
            wrapped[SubSystemObjectOffset] = subSystem;
            wrapped[CommandOffset] = command;
            Array.Copy(payload, 0, wrapped, DataOffset, middleLength);

            // This takes length, subsystem, command and data, which matches what Parse checks. For
            // example, length 0, subsystem 0x01 and command 0x02 sum to 3, giving a checksum of
            // 0xFD.
            byte crc = ComputeChecksum(wrapped.Skip(1).Take(4 + middleLength - 1));
            wrapped[DataOffset + middleLength] = crc;

            return wrapped;
        }

        public static byte ComputeChecksum(IEnumerable<byte> source)
        {
            // Sum runs in int, so the mask keeps only the low byte. The second step negates that
            // byte modulo 256, so the covered bytes plus the checksum always sum to a multiple of
            // 256. A sum of 0 gives 256 & 0xFF = 0.
            byte writeByte = Convert.ToByte(source.Sum(b => b) & 0xFF);
            writeByte = Convert.ToByte((256 - writeByte) & 0xFF);
            return writeByte;
        }

        public override IEnumerable<PacketResponse> ParseAll(byte[] rawBytes)
        {
            List<UARTPacketResponse> packets = new List<UARTPacketResponse>();

            int totalLength = rawBytes.Length;
            int index = 0;

            // Any framing error appends one invalid response and stops, so packets after a bad one
            // are never parsed and AddPacket reports RequiresNack. An empty buffer skips the loop
            // and returns an empty list.
            while (index < totalLength)
            {
                IEnumerable<byte> leftOverBuffer = rawBytes.Skip(index).Take(HeaderSize);
                if (leftOverBuffer.Count() < 2)
                {
                    Console.WriteLine("ERROR: Incorrect header size. Got {0}", leftOverBuffer.Count());
                    packets.Add(new UARTPacketResponse() { Valid = false });
                    break;
                }

                if (leftOverBuffer.ElementAt(0) != this.StartByte)
                {
                    Console.WriteLine("ERROR: Expected start byte of {0}. Got {1}", Convert.ToString(this.StartByte, 16), Convert.ToString(leftOverBuffer.ElementAt(0), 16));
                    packets.Add(new UARTPacketResponse() { Valid = false });
                    break;
                }
                else
                {
                    byte length = leftOverBuffer.ElementAt(1);
                    // This skips start, length, subsystem and command, so it counts only the data
                    // bytes actually present. A frame missing just its checksum passes here and is
                    // caught by the length check in Parse.
                    int remainingLength = rawBytes.Skip(index + HeaderSize + 2).Take(length).Count();

                    //Check that the packet has enough bytes
                    if (length != remainingLength)
                    {
                        Console.WriteLine("ERROR: Invalid payload size! Expected {0}, got {1}", length, remainingLength);
                        packets.Add(new UARTPacketResponse() { Valid = false });
                        break;
                    }

                    //Get the packet bytes then parse
                    byte[] packet = rawBytes.Skip(index).Take(length + PacketOverhead).ToArray();
                    UARTPacketResponse response = Parse(packet) as UARTPacketResponse;
                    packets.Add(response);
                    // Advance by the frame size: with back-to-back frames of 0 and 3 data bytes,
                    // index goes 0, 5, 13.
                    index += packet.Length;
                }
            }

            return packets;
        }
    }

    public class RaptorUartProtocolHandler
    {
        private List<PacketResponse> _packetResponses;
        public PacketDecoder PacketDecoder { get; private set; }
        public byte[] MessagePayload
        {
            get
            {
                return _packetResponses.SelectMany(pr => pr.Payload).ToArray();
            }
        }

        public RaptorUartProtocolHandler()
        {
            PacketDecoder = new RaptorUARTPacketDecoder();
            _packetResponses = new List<PacketResponse>();
        }

        /// <summary>
        /// This replaces the responses kept from the previous call instead of adding to them, so
        /// MessagePayload reflects only the latest buffer. A buffer that yields no responses counts
        /// as Complete, because All is true on an empty sequence.
        /// </summary>
        public ReceivedMessageStatus AddPacket(byte[] rawBytes)
        {
            _packetResponses = PacketDecoder.ParseAll(rawBytes).ToList();
            if (_packetResponses.OfType<UARTPacketResponse>().All(r => r.Valid))
                return ReceivedMessageStatus.Complete;

            return ReceivedMessageStatus.RequiresNack;
        }

        /// <summary>
        /// Packs bit 7 as the critical flag, bits 6 to 3 as the low four bits of the event id, and
        /// bits 2 to 0 as the low three bits of length. Higher bits are dropped without error. For
        /// example, id 2 with length 4 and critical set gives 0x80 | 0x10 | 0x04 = 0x94.
        /// </summary>
        public byte CreateEventHeader(EventId id, int length, bool critical)
        {
            byte critBit = Convert.ToByte((critical ? 1 : 0) << 7 & 0b10000000);
            byte idNumber = Convert.ToByte((byte)id << 3 & 0b01111000);
            byte len = Convert.ToByte(length & 0b00000111);
            return (byte)(critBit | idNumber | len);
        }

        /// <summary>
        /// Empties the stored responses, so MessagePayload returns an empty array until the next
        /// AddPacket.
        /// </summary>
        public void Cleanup()
        {
            _packetResponses.Clear();
        }
    }
}
