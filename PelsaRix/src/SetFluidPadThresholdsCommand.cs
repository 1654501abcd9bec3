/*
 * Writes a list of thresholds for one pad. The set id comes from SetFluidPadNumberMap, and each
 * ushort follows the header as two bytes in host byte order. An unknown pad only logs, and
 * BytesToSend stays as it was.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace PelsaRix
{
	public class SetFluidPadThresholdsCommand : FluidSensorCommand
	{
		public void Setup(int padNumber, ushort[] thresholds)
		{
			FluidPadInfo padInfo;

			if (SetFluidPadNumberMap.TryGetValue(padNumber, out padInfo))
			{
				this.CommandId = (byte)padInfo.CommandId;

				var setFluidPadThresholdBytes = new List<byte>()
				{
					(byte)this.SubSystemId,
					this.CommandId
				};

				setFluidPadThresholdBytes.AddRange(thresholds.SelectMany(threshold => BitConverter.GetBytes(Convert.ToUInt16(threshold))));

				this.BytesToSend = setFluidPadThresholdBytes.ToArray();
			}
			else 
			{
				Console.WriteLine("ERROR: Undefind pad number {0}", padNumber);
			}
		}
	}
}
