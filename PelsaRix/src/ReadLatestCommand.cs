/*
 * Reads the tracker's latest sensor snapshot over BLE. The class names its request and expected
 * response IDs, turns a reply into a ReadLatestResponse, and can build a fake reply for
 * simulation. The firmware version given to the constructor is its only state. It sets both the
 * reply length ParseResponse accepts and the byte layout SimulateResponse writes, so the two have
 * to change together. Parsing is handed to the parser chosen for that version; a length mismatch
 * or a missing parser gives an unsuccessful response.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
    public class ReadLatestCommand : BatteryTrackerCommand
    {
        /// <summary>
        /// Set once at construction; every length check, parser choice and simulated layout depends
        /// on it.
        /// </summary>
        private readonly Dalrador.SemVer.SemanticVersion trackerVersion;

        public ReadLatestCommand(Dalrador.SemVer.SemanticVersion trackerVersion)
        {
            this.trackerVersion = trackerVersion;
        }

        public override CommandId CommandId
        {
            get;
        } = PelsaRix.CommandId.ReadLatestCommand;

        public override CommandId ResponseId
        {
            get;
        } = PelsaRix.CommandId.ReadLatestResponse;

        /// <summary>
        /// Sample values for simulation; those written to one-byte fields fit in 0–255, so the byte
        /// casts in SimulateResponse keep them unchanged.
        /// </summary>
        public override BLEResponse DefaultBLEResponse
        {
            get;
        } = new ReadLatestBLEResponse() {
            AmbientTemperature = 10,
            BatteryAngle = 20,
            BatteryCapacity = 5,
            FluidLevel = 5,
            DirtyVoltage = 500,
            FluidTemperature = 30,
            HalfVoltage = 3,
            Voltage = 13000,
            CurrentEventIndex = 20
        };

        protected override void HandleFailure()
        {
            Console.WriteLine("Setting result for ReadLatestCommand");
            // Completes the command with WasSuccessful false, so a failure still produces a
            // ReadLatestResponse.
            SetResult(new ReadLatestResponse { WasSuccessful = false });
        }

        protected override Response ParseResponse(byte[] message)
        {
            // The length must match the firmware's layout: 21 bytes up to 0.18.0 and 18 bytes from
            // the V19 minimum version.
            if ((message.Count() != 21 && trackerVersion <= new Dalrador.SemVer.SemanticVersion(0, 18, 0)) ||
                (message.Count() != 18 && trackerVersion >= BuildTimeConstants.FirmwareV19MinVersion))
            {
                return new ReadLatestResponse { WasSuccessful = false};
            }

            // Reached only after the length check passes; a null parser means no layout is known
            // for this version.
            var parser = LatestSensorDataParser.GetParser(trackerVersion);
            if (parser != null)
            {
                return parser.Parse(message);
            }
            else
            {
                return new ReadLatestResponse { WasSuccessful = false};
            }
        }

        public override byte[] SimulateResponse(BLEResponse response)
        {
            var readLatestResponse = (ReadLatestBLEResponse)response;

            // The layout ParseResponse reads for this firmware. Before the V19 minimum version
            // (21 bytes): ID, Voltage 4, HalfVoltage 4, AmbientTemperature 1, FluidTemperature 1,
            // FluidLevel 1, BatteryAngle 1, BatteryCapacity 2, DirtyVoltage 4, CurrentEventIndex 2
            // (the parser skips the bytes of the three values of matching width it does not read).
            // From then on (18 bytes): ID, Voltage 4, HalfVoltage 4, battery current 2 (zero),
            // AmbientTemperature 1, FluidLevel 1, BatteryAngle 1, water pressure 2 (zero),
            // CurrentEventIndex 2.
            var v19 = trackerVersion >= BuildTimeConstants.FirmwareV19MinVersion;
            var bytes = new List<byte> { (byte)ResponseId };
            // BitConverter writes in the machine's byte order, so Voltage 13000 becomes C8 32 00
            // 00 on a little-endian machine.
            bytes.AddRange(BitConverter.GetBytes((uint)readLatestResponse.Voltage));
            bytes.AddRange(BitConverter.GetBytes((uint)readLatestResponse.HalfVoltage));
            if (v19)
            {
                bytes.AddRange(new byte[2]);
            }
            bytes.Add((byte)readLatestResponse.AmbientTemperature);
            if (!v19)
            {
                bytes.Add((byte)readLatestResponse.FluidTemperature);
            }
            bytes.Add((byte)readLatestResponse.FluidLevel);
            bytes.Add((byte)readLatestResponse.BatteryAngle);
            if (v19)
            {
                bytes.AddRange(new byte[2]);
            }
            else
            {
                bytes.AddRange(BitConverter.GetBytes((ushort)readLatestResponse.BatteryCapacity));
                bytes.AddRange(BitConverter.GetBytes((uint)readLatestResponse.DirtyVoltage));
            }
            // Closes both layouts; CurrentEventIndex 20 becomes 14 00 on a little-endian machine.
            bytes.AddRange(BitConverter.GetBytes((ushort)readLatestResponse.CurrentEventIndex));

            // The result is 21 bytes before the V19 version and 18 from it on, matching the
            // lengths ParseResponse accepts.
            return bytes.ToArray();
        }
    }
}
