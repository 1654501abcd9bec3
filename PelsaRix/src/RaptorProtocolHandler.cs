using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
    /// <summary>
    /// BLE side of the tracker protocol, used both by the app (BatteryTrackerBLE) and by the
    /// simulated tracker (FakeRaptor). It puts one message back together from its packets (framed
    /// by RaptorBLEPacketDecoder: every packet carries the message length and its own index 0-15),
    /// keeps which packets arrived for the NACK bitmap, and reads and writes advertisement data.
    /// </summary>
    public class RaptorProtocolHandler
    {
        /// <summary>
        /// Packets of the message being received, in arrival order, at most one per index.
        /// </summary>
        protected List<BLEPacketResponse> packetResponses;

        /// <summary>
        /// One entry per packet of the message being received: true once that packet arrived.
        /// </summary>
        protected bool[] nackBits;

        private int messageLength;

        /// <summary>
        /// Index of the packet whose arrival ends the current round: the message's last packet,
        /// or after a NACK the last packet that NACK asked for. If the message is still incomplete
        /// when it arrives, a NACK is needed.
        /// </summary>
        private int lastPacketOfRound;

        public PacketDecoder PacketDecoder { get; private set; }

        public BatteryTrackerAdvertisement LastAdvertisement { get; private set; }

        /// <summary>
        /// "major.minor.subMinor" from the last advertisement (the form firmware file names give),
        /// null before any advertisement.
        /// </summary>
        public string CurrentFirmwareVersionString
        {
            get
            {
                var adv = LastAdvertisement;
                if (adv == null)
                {
                    return null;
                }
                return $"{adv.FirmwareVersionMajor}.{adv.FirmwareVersionMinor}.{adv.FirmwareVersionSubMinor}";
            }
        }

        /// <summary>
        /// The packets received so far, in index order, cut to the message length.
        /// </summary>
        public byte[] MessagePayload
        {
            get
            {
                return packetResponses
                    .OrderBy(p => p.PacketNumber)
                    .SelectMany(p => p.Payload)
                    .Take(messageLength)
                    .ToArray();
            }
        }

        /// <summary>
        /// Two bytes, a UInt16 in machine byte order (as BitConverter reads it back): bit i is set
        /// when packet i of the message arrived, so the other side resends the packets whose bit
        /// is 0.
        /// </summary>
        public byte[] NackBytes
        {
            get
            {
                ushort bitmap = 0;
                for (int i = 0; i < nackBits.Length && i < 16; i++)
                {
                    if (nackBits[i])
                    {
                        bitmap |= (ushort)(1 << i);
                    }
                }
                return BitConverter.GetBytes(bitmap);
            }
        }

        public RaptorProtocolHandler()
        {
            PacketDecoder = new RaptorBLEPacketDecoder();
            packetResponses = new List<BLEPacketResponse>();
            Cleanup();
        }

        /// <summary>
        /// Adds one received packet. Complete when every packet of the message is in;
        /// RequiresNack when the last packet of the current round came and some are still
        /// missing; Receiving while more packets are expected; Error for a packet too short to
        /// hold a header or with an index past the message's end. A packet of another length than
        /// the message being received, or any packet after a complete message, starts a new
        /// message.
        /// </summary>
        public ReceivedMessageStatus AddPacket(byte[] rawBytes)
        {
            if (rawBytes == null || rawBytes.Length < PacketDecoder.HeaderSize)
            {
                Console.WriteLine("ERROR: Received a packet too short for its header");
                return ReceivedMessageStatus.Error;
            }

            var packet = (BLEPacketResponse)PacketDecoder.Parse(rawBytes);

            if (packetResponses.Count == 0 || packet.MessageLength != messageLength || nackBits.All(b => b))
            {
                StartMessage(packet.MessageLength);
            }

            if (packet.PacketNumber >= nackBits.Length)
            {
                Console.WriteLine($"ERROR: Packet index {packet.PacketNumber} is past the end of a {messageLength} byte message");
                return ReceivedMessageStatus.Error;
            }

            packetResponses.RemoveAll(p => p.PacketNumber == packet.PacketNumber);
            packetResponses.Add(packet);
            nackBits[packet.PacketNumber] = true;

            if (nackBits.All(b => b))
            {
                return ReceivedMessageStatus.Complete;
            }
            if (packet.PacketNumber >= lastPacketOfRound)
            {
                return ReceivedMessageStatus.RequiresNack;
            }
            return ReceivedMessageStatus.Receiving;
        }

        /// <summary>
        /// Call when a NACK built from NackBytes goes out: the packets received are kept, and the
        /// round now ends with the last packet that NACK asks for.
        /// </summary>
        public void SentNack()
        {
            for (int i = nackBits.Length - 1; i >= 0; i--)
            {
                if (!nackBits[i])
                {
                    lastPacketOfRound = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Drops the message being received.
        /// </summary>
        public void Cleanup()
        {
            packetResponses.Clear();
            nackBits = new bool[0];
            messageLength = 0;
            lastPacketOfRound = 0;
        }

        public void UpdateAdvert(BatteryTrackerAdvertisement advertisement)
        {
            LastAdvertisement = advertisement;
        }

        private void StartMessage(int length)
        {
            packetResponses.Clear();
            messageLength = length;
            var packetCount = Math.Max(1, (length + PacketDecoder.PacketPayloadSize - 1) / PacketDecoder.PacketPayloadSize);
            nackBits = new bool[packetCount];
            lastPacketOfRound = packetCount - 1;
        }

        /// <summary>
        /// Reads a tracker's manufacturer data (the V18 or V19 layout, chosen by the firmware
        /// version it holds). Data that is not a tracker's (too short, or of no known version)
        /// gives Invalid and a null advertisement.
        /// </summary>
        public static AdvertisingDataStatus ExtractAdvertisingData(byte[] data, int rssi, out BatteryTrackerAdvertisement advertisement)
        {
            var parser = data == null ? null : AdvertisementDataParser.GetParser(data);
            if (parser == null)
            {
                advertisement = null;
                return AdvertisingDataStatus.Invalid;
            }

            var status = parser.Parse(data, rssi, out advertisement);
            if (status == AdvertisingDataStatus.Invalid)
            {
                advertisement = null;
                return status;
            }

            advertisement.Status = status;
            return status;
        }

        /// <summary>
        /// Writes an advertisement as a tracker's manufacturer data in the layout of the firmware
        /// version it holds, the exact inverse of ExtractAdvertisingData. From 0.18.100 on (V19):
        /// ManufacturerId 2, SerialNumber 4 (its first 4 bytes, zero-padded), device name 2
        /// (zeros), CurrentTime 4 (Unix seconds), Voltage 4 (mV), AmbientTemperature 1 (signed
        /// °C), FluidLevel 1, CurrentEventIndex 2, the five Last*ExceptionIndex 2 each, firmware
        /// version 3, BatteryAngle 1, TimestampReconstructionBusy 1. Before (V18): the same up to
        /// AmbientTemperature, then an unused byte, FluidLevel 1, BatteryAngle 1,
        /// CurrentEventIndex 2, LastImpactExceptionIndex 2, 2 unused, LastPowerExceptionIndex 2,
        /// 2 unused, firmware version 3, TimestampReconstructionBusy 1. Numbers in machine byte
        /// order as BitConverter reads them back. Missing values are written as zeros.
        /// </summary>
        public static byte[] AdvertisementToBytes(BatteryTrackerAdvertisement advertisement)
        {
            var bytes = new List<byte>();
            var v18 = new Dalrador.SemVer.SemanticVersion(advertisement.FirmwareVersionMajor, advertisement.FirmwareVersionMinor,
                advertisement.FirmwareVersionSubMinor) < BuildTimeConstants.FirmwareV19MinVersion;
            var angle = (byte)(advertisement.BatteryAngle?.InDegrees ?? 0);

            bytes.AddRange(FixedLength(advertisement.ManufacturerId, 2));
            bytes.AddRange(FixedLength(advertisement.SerialNumber == null ? null : System.Text.Encoding.Default.GetBytes(advertisement.SerialNumber), 4));
            bytes.AddRange(new byte[2]);
            bytes.AddRange(BitConverter.GetBytes((uint)advertisement.CurrentTime.ToUnixTime()));
            bytes.AddRange(BitConverter.GetBytes(advertisement.Voltage?.InMillivolts ?? 0u));
            bytes.Add((byte)(advertisement.AmbientTemperature?.InCelsius ?? 0));
            if (v18)
            {
                bytes.Add(0);
            }
            bytes.Add((byte)(advertisement.FluidLevel?.IntValue ?? 0));
            if (v18)
            {
                bytes.Add(angle);
            }
            bytes.AddRange(BitConverter.GetBytes(advertisement.CurrentEventIndex));
            bytes.AddRange(BitConverter.GetBytes(advertisement.LastImpactExceptionIndex));
            if (v18)
            {
                bytes.AddRange(new byte[2]);
                bytes.AddRange(BitConverter.GetBytes(advertisement.LastPowerExceptionIndex));
                bytes.AddRange(new byte[2]);
            }
            else
            {
                bytes.AddRange(BitConverter.GetBytes(advertisement.LastPowerExceptionIndex));
                bytes.AddRange(BitConverter.GetBytes(advertisement.LastBatteryVoltageExceptionIndex));
                bytes.AddRange(BitConverter.GetBytes(advertisement.LastAmbientTemperatureExceptionIndex));
                bytes.AddRange(BitConverter.GetBytes(advertisement.LastAngleExceptionIndex));
            }
            bytes.Add(advertisement.FirmwareVersionMajor);
            bytes.Add(advertisement.FirmwareVersionMinor);
            bytes.Add(advertisement.FirmwareVersionSubMinor);
            if (!v18)
            {
                bytes.Add(angle);
            }
            bytes.Add(Convert.ToByte(advertisement.TimestampReconstructionBusy));

            return bytes.ToArray();
        }

        private static byte[] FixedLength(byte[] bytes, int length)
        {
            var result = new byte[length];
            if (bytes != null)
            {
                Array.Copy(bytes, result, Math.Min(length, bytes.Length));
            }
            return result;
        }
    }
}
