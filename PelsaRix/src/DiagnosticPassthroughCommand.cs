using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
    /// <summary>
    /// Carries one UART command to the tracker's diagnostic port. The message is the command ID
    /// followed by the UART command's frames (A5, length, subsystem, command, data, checksum); the
    /// reply is the same ID followed by the UART reply frame, which the wrapped UartCommand parses.
    /// </summary>
    public class DiagnosticPassthroughCommand : BatteryTrackerCommand
    {
        public override CommandId CommandId { get; } = PelsaRix.CommandId.DiagnosticPassThroughCommand;
        public override CommandId ResponseId { get; } = PelsaRix.CommandId.DiagnosticPassThroughCommand;

        public UartCommand UartCommand { get; private set; }

        /// <summary>
        /// The UART command must be set up already. Its own timeout applies, since some UART
        /// commands (erasing the event log) take far longer than a BLE command.
        /// </summary>
        public void Setup(UartCommand uartCommand)
        {
            UartCommand = uartCommand;
            Timeout = uartCommand.Timeout;

            var msg = new List<byte> { (byte)CommandId };
            foreach (var frame in uartCommand.ProtocolHandler.PacketDecoder.Split(uartCommand.BytesToSend))
            {
                msg.AddRange(frame);
            }

            BytesToSend = msg.ToArray();
        }

        /// <summary>
        /// The tracker's side: the received UART frame is kept, and the simulated reply echoes its
        /// subsystem and command with no data, as a UART command without reply data is answered.
        /// </summary>
        protected override BatteryTrackerCommand ParseCommand(byte[] payload)
        {
            BytesToSend = new[] { (byte)CommandId }.Concat(payload).ToArray();
            return this;
        }

        public override byte[] SimulateResponse(BLEResponse response)
        {
            var frame = new RaptorUARTPacketDecoder().Split(BytesToSend.Skip(3).Take(2)).First();
            return new[] { (byte)ResponseId }.Concat(frame).ToArray();
        }

        protected override Response ParseResponse(byte[] message)
        {
            var handler = UartCommand.ProtocolHandler;
            handler.Cleanup();

            var ret = message.Length > 0 && message[0] == (byte)ResponseId;
            if (!ret)
            {
                Console.WriteLine("ERROR: Invalid ResponseId: {0}. Expected {1}", message.FirstOrDefault(), (byte)ResponseId);
            }
            else if (handler.AddPacket(message.Skip(1).ToArray()) != ReceivedMessageStatus.Complete)
            {
                Console.WriteLine("ERROR: Invalid UART reply in diagnostic pass-through: {0}", BitConverter.ToString(message));
                ret = false;
            }

            UartResponse uartResponse = new UartResponse() { WasSuccessful = false };
            if (ret)
            {
                UartCommand.ReceivedMessage(handler.MessagePayload);
                uartResponse = UartCommand.Result;
            }

            return new DiagnosticPassthroughResponse()
            {
                Response = uartResponse,
                WasSuccessful = ret
            };
        }
    }
}
