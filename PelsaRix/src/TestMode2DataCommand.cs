/*
 * Sends the fixture's test data bytes after the two header bytes. MaxRetries has no initializer,
 * so it is 0.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public class TestMode2DataCommand : TestManagementCommand
    {
		public override int MaxRetries { get; }
        protected override byte CommandId { get; set; } = (byte)UartCommandId.TestMode2Data;

		public void Setup(TestMode2Fixture fixture)
		{
			var commandBytes = new List<byte>()
    		{
        		(byte)this.SubSystemId,
            	this.CommandId
    		};

			commandBytes.AddRange(fixture.TestDataBytes);

			this.BytesToSend = commandBytes.ToArray();
		}
    }
}
