using System;
using System.Linq;

namespace PelsaRix
{
    public class ReadLatestCommand : BatteryTrackerCommand
    {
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

            // Returns 21 zero bytes whose first byte is not the response ID, so parsing it gives
            // an unsuccessful response.
            byte[] _ = new byte[21];

            return _;
        }
    }
}
