/*
 * Tests the tracker protocol classes directly, with no container or device. A multi-packet message
 * is split, one packet is dropped and recovered through a nack, and the message is reassembled. An
 * advertisement is written and read back field by field. Replies for ReadLatest, test-mode
 * calibration and the event log are built byte by byte in the layout given in the comments, using
 * BitConverter's byte order. Each reply goes to the command's ReceivedMessage, and the test then
 * reads the command's Result. ReadData instead takes its reply from SimulateResponse, which builds
 * it from events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrador.SemVer;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// The BLE protocol as both ends use it: packets of a message (RaptorBLEPacketDecoder and
    /// RaptorProtocolHandler), the tracker's advertisement, the ReadLatest and ReadData replies,
    /// and the test-mode calibration and event-log replies.
    /// </summary>
    [TestFixture]
    public class ProtocolTests
    {
        /// <summary>
        /// A 101-byte message: 6 packets of at most 18 bytes.
        /// </summary>
        static byte[] Message()
        {
            var command = new WriteBootloadDataCommand();
            // The payload bytes 0 to 99 make each position distinct, so a packet put back in the
            // wrong place would change the reassembled message.
            command.Setup(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            return command.BytesToSend;
        }

        [Test]
        public void AMissingPacketIsAskedForByANackAndTheResendCompletesTheMessage()
        {
            var message = Message();
            var packets = new RaptorBLEPacketDecoder().Split(message).ToList();
            var handler = new RaptorProtocolHandler();

            // Every packet but index 2 is fed in order; five of six arrive, and the last status
            // asks for a nack.
            var statuses = packets.Where((packet, index) => index != 2).Select(handler.AddPacket).ToList();

            Assert.That(statuses.Last(), Is.EqualTo(ReceivedMessageStatus.RequiresNack));
            // Bit i set: packet i arrived; only packet 2 is asked for again.
            Assert.That(BitConverter.ToUInt16(handler.NackBytes, 0), Is.EqualTo(0b111011));
            // The handler is told the nack went out before the resent packet is added.
            handler.SentNack();
            Assert.That(handler.AddPacket(packets[2]), Is.EqualTo(ReceivedMessageStatus.Complete));
            // The reassembled payload must equal the whole message as the command would send it.
            Assert.That(handler.MessagePayload, Is.EqualTo(message));
        }

        [Test]
        public void AnAdvertisementIsReadBackAsItWasWritten()
        {
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            var advertisement = new BatteryTrackerAdvertisement
            {
                ManufacturerId = new byte[] { 1, 2 },
                SerialNumber = "A1B2",
                CurrentTime = time,
                Voltage = Voltage.FromMillivolts(12650u),
                AmbientTemperature = Temperature.FromCelsius(27),
                FluidLevel = FluidLevel.FromInt(7),
                BatteryAngle = Angle.FromDegrees(12),
                CurrentEventIndex = 300,
                LastImpactExceptionIndex = 11,
                LastPowerExceptionIndex = 12,
                LastBatteryVoltageExceptionIndex = 13,
                LastAmbientTemperatureExceptionIndex = 14,
                LastAngleExceptionIndex = 15,
                FirmwareVersionMajor = 0,
                FirmwareVersionMinor = 19,
                FirmwareVersionSubMinor = 2,
                TimestampReconstructionBusy = true
            };

            // The signal strength -60 is passed apart from the bytes and comes back in Rssi.
            var status = RaptorProtocolHandler.ExtractAdvertisingData(RaptorProtocolHandler.AdvertisementToBytes(advertisement), -60, out var read);

            // The written bytes cover both the advertisement and the scan response.
            Assert.That(status, Is.EqualTo(AdvertisingDataStatus.AdvertisementAndScanResponse));
            Assert.That(read.ManufacturerId, Is.EqualTo(advertisement.ManufacturerId));
            Assert.That(read.SerialNumber, Is.EqualTo("A1B2"));
            // Times are compared as Unix time, so the check is to whole seconds.
            Assert.That(read.CurrentTime.ToUnixTime(), Is.EqualTo(time.ToUnixTime()));
            Assert.That(read.Voltage.InMillivolts, Is.EqualTo(12650u));
            Assert.That(read.AmbientTemperature.InCelsius, Is.EqualTo(27));
            Assert.That(read.FluidLevel.IntValue, Is.EqualTo(7));
            Assert.That(read.BatteryAngle.InDegrees, Is.EqualTo(12));
            Assert.That(new[] { read.CurrentEventIndex, read.LastImpactExceptionIndex, read.LastPowerExceptionIndex,
                    read.LastBatteryVoltageExceptionIndex, read.LastAmbientTemperatureExceptionIndex, read.LastAngleExceptionIndex },
                Is.EqualTo(new ushort[] { 300, 11, 12, 13, 14, 15 }));
            Assert.That(new[] { read.FirmwareVersionMajor, read.FirmwareVersionMinor, read.FirmwareVersionSubMinor }, Is.EqualTo(new byte[] { 0, 19, 2 }));
            Assert.That(read.TimestampReconstructionBusy, Is.True);
            Assert.That(read.Rssi, Is.EqualTo(-60));
        }

        [Test]
        public void DataTooShortForAnAdvertisementIsInvalid()
        {
            // Twenty zero bytes are too short: the status is Invalid and the out value is null.
            var status = RaptorProtocolHandler.ExtractAdvertisingData(new byte[20], -60, out var read);

            Assert.That(status, Is.EqualTo(AdvertisingDataStatus.Invalid));
            Assert.That(read, Is.Null);
        }

        [Test]
        public void AReadLatestReplyDecodesIntoTheLatestValues()
        {
            // The request is made for firmware 0.19.0, and the reply below follows that layout.
            var command = new BatteryTrackerCommandFactory().ReadLatest(new SemanticVersion(0, 19, 0));
            // ID, voltage 4, half voltage 4, current 2, ambient temperature 1, fluid level 1,
            // angle 1, water pressure 2, current event index 2.
            var reply = new List<byte> { (byte)CommandId.ReadLatestResponse };
            reply.AddRange(BitConverter.GetBytes(12650u));
            reply.AddRange(BitConverter.GetBytes(6300u));
            // Current 0 in two bytes, ambient temperature 25, fluid level 7, angle 3, then water
            // pressure 0 in two bytes.
            reply.AddRange(new byte[] { 0, 0, 25, 7, 3, 0, 0 });
            reply.AddRange(BitConverter.GetBytes((ushort)42));

            command.ReceivedMessage(reply.ToArray());
            var latest = (ReadLatestResponse)command.Result;

            Assert.That(latest.WasSuccessful, Is.True);
            Assert.That(latest.Voltage.InMillivolts, Is.EqualTo(12650u));
            Assert.That(latest.AmbientTemperature.InCelsius, Is.EqualTo(25));
            Assert.That(latest.CurrentEventIndex, Is.EqualTo(42));
        }

        [Test]
        public void ASimulatedReadDataReplyDecodesToItsEventsTimes()
        {
            var start = new DateTime(2024, 5, 6, 7, 0, 0, DateTimeKind.Utc);
            var times = new[] { start, start.AddSeconds(10), start.AddSeconds(25), start.AddHours(10) };
            var command = new BatteryTrackerCommandFactory().ReadData(0);
            var events = times.Select(t => new EventReading { EventID = 7, Data = FluidLevel.FromInt(4), Timestamp = t }).ToArray();

            // SimulateResponse builds the reply bytes from the events, and ReceivedMessage decodes
            // them again.
            command.ReceivedMessage(command.SimulateResponse(new ReadDataBLEResponse { Events = events }));

            // The gaps of 10 s, 15 s and 10 hours must all come back exactly, in order.
            Assert.That(((ReadDataResponse)command.Result).Readings.Select(r => r.Timestamp), Is.EqualTo(times));
        }

        [Test]
        public void ACalibrationReplyDecodesIntoItsSignedOffset()
        {
            var command = new BatteryTrackerUartCommandFactory().GetCalibration("BatteryVoltage");

            // The reply echoes the request bytes and then carries a two-byte value.
            command.ReceivedMessage(command.BytesToSend.Concat(BitConverter.GetBytes((short)-300)).ToArray());
            var calibration = (GetCalibrationResponse)command.Result;

            // -300 comes back negative, so the two bytes are read as a signed value.
            Assert.That((calibration.WasSuccessful, calibration.CalibrationValue), Is.EqualTo((true, -300)));
        }

        [Test]
        public void ABelowZeroTemperatureInTheEventLogIsReadAsNegative()
        {
            // Asks for event-log record 3; the index written into the reply below is also 3.
            var command = new BatteryTrackerUartCommandFactory().ReadEventLog(3);
            // Subsystem and command, then the record: time 4, index 2, meta 2, data 4.
            var reply = command.BytesToSend.Take(2).ToList();
            reply.AddRange(BitConverter.GetBytes(1714979289u));
            reply.AddRange(BitConverter.GetBytes((ushort)3));
            // The event id is shifted left three bits with 1 in the low bits, followed by a zero
            // meta byte.
            reply.AddRange(new byte[] { (byte)((byte)EventId.AVG_AMBIENT_TEMP << 3 | 1), 0 });
            reply.AddRange(BitConverter.GetBytes(-5));

            command.ReceivedMessage(reply.ToArray());

            // The four data bytes of -5 read as -5 °C, so the temperature is taken as signed.
            Assert.That(((Temperature)((ReadEventLogResponse)command.Result).Data).InCelsius, Is.EqualTo(-5));
        }
    }
}
