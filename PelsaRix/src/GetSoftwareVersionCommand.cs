/*
 * Formats the first three reply bytes as major.minor.patch; for example, bytes 1, 4 and 0 give
 * "1.4.0".
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
	public class GetSoftwareVersionCommand : ConfigurationCommand
    {
        protected override UartResponse ParseResult(IEnumerable<byte> message)
		{
            var major = message.ElementAt(0);
        	var minor = message.ElementAt(1);
            var patch = message.ElementAt(2);

			return new GetSoftwareVersionResponse()
			{
                Version = string.Format("{0}.{1}.{2}", major, minor, patch),
				WasSuccessful = true
			};
		}

		protected override byte CommandId { get; set; } = (byte)UartCommandId.GetSoftwareVersion;
    }
}
