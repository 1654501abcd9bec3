using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Builds the BLE tracker commands. Each command object is new and already set up, so it is
    /// ready to send; a command object is sent once (see BatteryTrackerCommand.IsSent).
    /// </summary>
    public class BatteryTrackerCommandFactory
    {
        /// <summary>
        /// Sets the tracker's clock to now (UTC).
        /// </summary>
        public UpdateRtcCommand UpdateRtc()
        {
            var command = new UpdateRtcCommand();
            command.Setup(DateTime.UtcNow);
            return command;
        }

        /// <summary>
        /// Sets the tracker's clock to now (UTC) and asks it to disconnect afterwards.
        /// </summary>
        public UpdateRtcWithDisconnectCommand UpdateRtcWithDisconnect()
        {
            var command = new UpdateRtcWithDisconnectCommand();
            command.Setup(DateTime.UtcNow);
            return command;
        }

        public ZeroAccelerometerAngleCommand ZeroAccelerometerAngle()
        {
            var command = new ZeroAccelerometerAngleCommand();
            command.Setup();
            return command;
        }

        /// <summary>
        /// Throws ArgumentException for a parameter ID not in the configuration catalogue.
        /// </summary>
        public ReadParameterCommand ReadParameter(int parameterId)
        {
            var command = new ReadParameterCommand();
            command.Setup(parameterId);
            return command;
        }

        /// <summary>
        /// Throws ArgumentException for a parameter ID not in the configuration catalogue.
        /// </summary>
        public WriteParameterCommand WriteParameter(int parameterId, object value)
        {
            var command = new WriteParameterCommand();
            command.Setup(parameterId, value);
            return command;
        }

        /// <summary>
        /// The tracker's firmware version decides the reply layout the command expects: 21 bytes
        /// before 0.18.100, 18 bytes from then on.
        /// </summary>
        public ReadLatestCommand ReadLatest(Dalrador.SemVer.SemanticVersion trackerVersion)
        {
            var command = new ReadLatestCommand(trackerVersion);
            command.Setup();
            return command;
        }

        /// <summary>
        /// Reads the event log from startIndex on.
        /// </summary>
        public ReadDataCommand ReadData(int startIndex)
        {
            var command = new ReadDataCommand();
            command.Setup(startIndex);
            return command;
        }

        public DisconnectCommand Disconnect()
        {
            var command = new DisconnectCommand();
            command.Setup();
            return command;
        }

        public EnterBootloadModeCommand EnterBootloadMode()
        {
            var command = new EnterBootloadModeCommand();
            command.Setup();
            return command;
        }

        /// <summary>
        /// The firmware image cut, in order, into data commands of the largest chunk one message
        /// can carry (MaxMessageBytes less the command ID byte). Reads the whole file at once, so a
        /// missing or unreadable file throws here.
        /// </summary>
        public IEnumerable<WriteBootloadDataCommand> WriteBootloadDataCommands(string firmwarePath)
        {
            var image = File.ReadAllBytes(firmwarePath);

            return PacketDecoder.Chunk(image, BatteryTrackerCommand.MaxMessageBytes - 1)
                .Select(chunk =>
                {
                    var command = new WriteBootloadDataCommand();
                    command.Setup(chunk);
                    return command;
                })
                .ToList();
        }

        public ExecuteBootloadCommand ExecuteBootload()
        {
            var command = new ExecuteBootloadCommand();
            command.Setup();
            return command;
        }

        /// <summary>
        /// Wraps a set-up UART command in the BLE diagnostic pass-through command.
        /// </summary>
        public DiagnosticPassthroughCommand DiagnosticPassthrough(UartCommand uartCommand)
        {
            var command = new DiagnosticPassthroughCommand();
            command.Setup(uartCommand);
            return command;
        }

        /// <summary>
        /// A new, not yet set up command for a received command ID, to be filled in with
        /// SetupCommand(message); null for an ID no command class handles. A ReadLatest command
        /// built here uses the reply layout of trackerVersion, by default the current (0.18.100
        /// and later) one.
        /// </summary>
        public BatteryTrackerCommand GenerateCommandForId(CommandId commandId, Dalrador.SemVer.SemanticVersion? trackerVersion = null)
        {
            switch (commandId)
            {
                case CommandId.UpdateRtcCommand:
                    return new UpdateRtcCommand();
                case CommandId.ReadDataCommand:
                    return new ReadDataCommand();
                case CommandId.ReadLatestCommand:
                    return new ReadLatestCommand(trackerVersion ?? BuildTimeConstants.FirmwareV19MinVersion);
                case CommandId.WriteParameterCommand:
                    return new WriteParameterCommand();
                case CommandId.ReadParameterCommand:
                    return new ReadParameterCommand();
                case CommandId.DiagnosticPassThroughCommand:
                    return new DiagnosticPassthroughCommand();
                case CommandId.FlashLEDCommand:
                    return new FlashLEDCommand();
                case CommandId.ZeroAccelerometerAngleCommand:
                    return new ZeroAccelerometerAngleCommand();
                case CommandId.DisconnectCommand:
                    return new DisconnectCommand();
                case CommandId.EnterBootloadModeCommand:
                    return new EnterBootloadModeCommand();
                case CommandId.WriteBootloadDataCommand:
                    return new WriteBootloadDataCommand();
                case CommandId.ExecuteBootloadCommand:
                    return new ExecuteBootloadCommand();
                case CommandId.NackCommand:
                    return new NackCommand();
                default:
                    return null;
            }
        }
    }
}
