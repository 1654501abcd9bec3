/*
 * Requests the device's ring buffer index and decodes the two-byte reply into a ushort with
 * BitConverter. A reply of any other length fails in the base class before ParseResult runs.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{    
    public class GetRingBufferIndexCommand : TestManagementCommand
    {
        protected override byte CommandId { get; set; } = (byte)UartCommandId.GetRingBufferIndex;
        /// <summary>
        /// Constants may be used before their declaration, so this order is fine.
        /// </summary>
        protected override int ResponseLength { get; } = EventIndexSize ;
		
		const int EventIndexOffset        = 0;
        const int EventIndexSize        = 2;

        protected override UartResponse ParseResult(IEnumerable<byte> message)
		{
			var eventIndex = BitConverter.ToUInt16(
                message.Skip(EventIndexOffset)
                .Take(EventIndexSize)
                .ToArray(), 0);
			
			return new GetRingBufferIndexResponse()
			{
				EventIndex = eventIndex,
				WasSuccessful = true
			};
		}
	}
}
