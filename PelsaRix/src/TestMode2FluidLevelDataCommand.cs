/*
 * Sends the fixture's fluid level bytes for the given time after the two header bytes. MaxRetries
 * has no initializer, so it is 0.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public class TestMode2FluidLevelDataCommand : TestManagementCommand
    {
		public override int MaxRetries { get; }
        protected override byte CommandId { get; set; } = (byte)UartCommandId.FluidLevelTest2;

		public void Setup(TestMode2Fixture fixture, int timeValue)
		{
			var commandBytes = new List<byte>()
    		{
        		(byte)this.SubSystemId,
            	this.CommandId
    		};

			commandBytes.AddRange(fixture.FluidLevelBytesAtTime(timeValue));

			this.BytesToSend = commandBytes.ToArray();
		}
    }
}
