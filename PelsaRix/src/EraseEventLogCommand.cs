/*
 * Sends the configuration-subsystem erase request and turns the single status byte it gets back
 * into success or failure. The longer Timeout replaces the base default of 10.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
    public class EraseEventLogCommand : ConfigurationCommand
    {
        protected override byte CommandId { get; set; } = (byte)UartCommandId.EraseEventLog;
        protected override int ResponseLength { get; } = 1;
        public override int Timeout { get; } = 120;

        protected override UartResponse ParseResult(IEnumerable<byte> message)
        {
            var errorByte = message.First();

            var response = new UartResponse();
            
            // Only a zero status byte counts as success; any other value is logged.
            if (errorByte != 0)
            {
                Console.WriteLine("ERROR: Received flash error: {0}", errorByte);
                response.WasSuccessful = false;
            }
            else
            {
                response.WasSuccessful = true;
            }

            return response;
        }
    }
}
