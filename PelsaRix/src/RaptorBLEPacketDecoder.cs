/*
 * Frames Raptor BLE messages as packets of a 2-byte header followed by up to 18 payload bytes.
 * Header byte 0 holds the low 8 bits of the total message length. The upper nibble of byte 1 holds
 * the next 4 length bits, and its lower nibble holds the 4-bit packet index. Split builds packets
 * with these headers, and Parse reads one header back.
 */
using System.Linq;
using System.Collections.Generic;
using System;

namespace PelsaRix
{
    public class BLEPacketResponse : PacketResponse
    {
        public int PacketNumber { get; set; }
    }

    public class RaptorBLEPacketDecoder : PacketDecoder
    {
        public override int HeaderSize { get; } = 2;

        public override int PacketPayloadSize { get; set; } = 18;

        public override PacketResponse Parse(byte[] rawPayload)
        {
            // For example, a header of 0x28, 0x12 gives index 2 and length 0x128, which is 296.
            var packetIdx = (rawPayload[1] & 0b00001111);
            var lenLSB = rawPayload[0];
            var lenMSB = ((rawPayload[1] & 0b11110000) >> 4);

            var len = BitConverter.ToInt16(new byte[] { lenLSB, (byte)lenMSB }, 0);

            return new BLEPacketResponse
            {
                MessageLength = len,
                PacketNumber = packetIdx,
                Payload = rawPayload.Skip(HeaderSize).ToArray(),
            };
        }

        public override IEnumerable<PacketResponse> ParseAll(byte[] rawBytes)
        {
            return new List<BLEPacketResponse>();
        }

        /// <summary>
        /// The index wraps at 16, so index 16 is encoded as 0. For example, length 40 and index 2
        /// give 0x28, 0x02. Lengths from 4096 make the shifted byte exceed 255, and Convert.ToByte
        /// then throws OverflowException; above 65535, Convert.ToUInt16 throws instead.
        /// </summary>
        public static byte[] GenerateHeader(byte[] packet, int packetIndex, int length)
        {
            if (packet == null)
            {
                throw new ArgumentNullException("packet");
            }

            // Packet index is a 4 bit int
            var packetIndexByte = Convert.ToByte(packetIndex & 0b00001111);

            // convert length to bytes
            var lenBytes = BitConverter.GetBytes(Convert.ToUInt16(length));

            var secondHeaderByte = lenBytes[1];
            var firstHeaderByte = lenBytes[0];

            secondHeaderByte = Convert.ToByte((secondHeaderByte << 4) | packetIndexByte);

            return new byte[] { firstHeaderByte, secondHeaderByte };
        }

        /// <summary>
        /// Null input returns null, which SendCommand treats as nothing to send. For example, 40
        /// bytes in 18-byte chunks give packets of 20, 20 and 6 bytes, all carrying length 40 and
        /// indexes 0, 1 and 2.
        /// </summary>
        public override IEnumerable<byte[]> Split(IEnumerable<byte> bytesToSplit)
        {
            if (bytesToSplit == null)
            {
                Console.WriteLine("Command.Split got null as an argument and didn't no what to do. Returning null.");
                return null;
            }

            var splits = new List<byte[]>();
            var chunks = Chunk(bytesToSplit.ToArray(), PacketPayloadSize);
            var totalMessageLength = bytesToSplit.Count();

            for (int i = 0; i < chunks.Count(); i++)
            {
                var curChunk = chunks.ElementAt(i);
                var packetToSend = new byte[curChunk.Count() + HeaderSize];

                var header = GenerateHeader(curChunk, i, totalMessageLength);
                Array.Copy(header, 0, packetToSend, 0, 2); // set header
                Array.Copy(curChunk.ToArray(), 0, packetToSend, HeaderSize, curChunk.Count()); // set payload
                splits.Add(packetToSend);
            }

            return splits;
        }
    }
}
