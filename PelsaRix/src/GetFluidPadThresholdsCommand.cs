/*
 * Reads one fluid pad's threshold table. Setup picks that pad's read id from
 * ReadFluidPadNumberMap, and ParseResult splits the 172-byte reply into 86 ushort values.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
	public class GetFluidPadThresholdsCommand : FluidSensorCommand
	{
	    const int ThresholdOffset		= 0;
	    const int ThresholdSize 		= 2;
	    const int TotalThresholdSize	= 172;
		protected override int ResponseLength { get; }    = TotalThresholdSize;

		public void Setup(int padNumber)
		{
			UartCommandId commandId;
			// For an unknown pad number, CommandId and BytesToSend stay as they were and only an
			// error is logged.
			if (ReadFluidPadNumberMap.TryGetValue(padNumber, out commandId))
			{
				this.CommandId = (byte)commandId;

				this.BytesToSend = new [] 
				{
					(byte)this.SubSystemId,
					this.CommandId
				};
			}
			else 
			{
				Console.WriteLine("ERROR: Undefind pad number {0}", padNumber);
			}
		}

        protected override UartResponse ParseResult(IEnumerable<byte> message)
        {
            List<ushort> thresholds = new List<ushort>();

            // 172 / 2 gives 86 thresholds, and value i comes from bytes 2i and 2i+1; for example,
            // i = 3 reads bytes 6 and 7.
            for(int i=0; i<TotalThresholdSize / ThresholdSize; i++)
            {
                thresholds.Add(BitConverter.ToUInt16(message.Skip(i*ThresholdSize).Take(ThresholdSize).ToArray(), 0));
            }

            return new GetFluidPadThresholdsResponse()
			{
                Thresholds = thresholds.ToArray(),
				WasSuccessful = true
			};
        }
	}
}
