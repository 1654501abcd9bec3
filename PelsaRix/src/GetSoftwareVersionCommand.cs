using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
	public class GetSoftwareVersionCommand : ConfigurationCommand
    {
        /// <summary>
        /// No ResponseLength override exists, so ReceivedMessage rejects any reply that has a
        /// payload before this runs.
        /// </summary>
        protected override UartResponse ParseResult(IEnumerable<byte> message)
		{
            var Major = message.ElementAt(0);
        	var Minor = message.ElementAt(1);
            var Patch = message.ElementAt(2);

			return new GetSoftwareVersionResponse()
			{
                Version = string.Format("{0}.{1}.{2}", Major, Minor, Patch),
				WasSuccessful = true
			};
		}

		protected override byte CommandId { get; set; } = 0xA;
    }
}
