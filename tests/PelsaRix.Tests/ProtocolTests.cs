using System;
using System.Collections.Generic;
using System.Linq;
using Dalrador.SemVer;
using NUnit.Framework;

namespace PelsaRix
{
    /// <summary>
    /// The BLE protocol as both ends use it: packets of a message (RaptorBLEPacketDecoder and
    /// RaptorProtocolHandler), the tracker's advertisement and the ReadLatest reply.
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
            command.Setup(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            return command.BytesToSend;
        }

        [Test]
        public void AMissingPacketIsAskedForByANackAndTheResendCompletesTheMessage()
        {
            var message = Message();
            var packets = new RaptorBLEPacketDecoder().Split(message).ToList();
            var handler = new RaptorProtocolHandler();

            var statuses = packets.Where((packet, index) => index != 2).Select(handler.AddPacket).ToList();

            Assert.That(statuses.Last(), Is.EqualTo(ReceivedMessageStatus.RequiresNack));
            // Bit i set: packet i arrived; only packet 2 is asked for again.
            Assert.That(BitConverter.ToUInt16(handler.NackBytes, 0), Is.EqualTo(0b111011));
            handler.SentNack();
            Assert.That(handler.AddPacket(packets[2]), Is.EqualTo(ReceivedMessageStatus.Complete));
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

            var status = RaptorProtocolHandler.ExtractAdvertisingData(RaptorProtocolHandler.AdvertisementToBytes(advertisement), -60, out var read);

            Assert.That(status, Is.EqualTo(AdvertisingDataStatus.AdvertisementAndScanResponse));
            Assert.That(read.ManufacturerId, Is.EqualTo(advertisement.ManufacturerId));
            Assert.That(read.SerialNumber, Is.EqualTo("A1B2"));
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
            var status = RaptorProtocolHandler.ExtractAdvertisingData(new byte[20], -60, out var read);

            Assert.That(status, Is.EqualTo(AdvertisingDataStatus.Invalid));
            Assert.That(read, Is.Null);
        }

        [Test]
        public void AReadLatestReplyDecodesIntoTheLatestValues()
        {
            var command = new BatteryTrackerCommandFactory().ReadLatest(new SemanticVersion(0, 19, 0));
            // ID, voltage 4, half voltage 4, current 2, ambient temperature 1, fluid level 1,
            // angle 1, water pressure 2, current event index 2.
            var reply = new List<byte> { (byte)CommandId.ReadLatestResponse };
            reply.AddRange(BitConverter.GetBytes(12650u));
            reply.AddRange(BitConverter.GetBytes(6300u));
            reply.AddRange(new byte[] { 0, 0, 25, 7, 3, 0, 0 });
            reply.AddRange(BitConverter.GetBytes((ushort)42));

            command.ReceivedMessage(reply.ToArray());
            var latest = (ReadLatestResponse)command.Result;

            Assert.That(latest.WasSuccessful, Is.True);
            Assert.That(latest.Voltage.InMillivolts, Is.EqualTo(12650u));
            Assert.That(latest.AmbientTemperature.InCelsius, Is.EqualTo(25));
            Assert.That(latest.CurrentEventIndex, Is.EqualTo(42));
        }
    }
}
