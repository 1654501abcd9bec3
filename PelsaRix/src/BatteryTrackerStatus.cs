/*
 * Holds a snapshot of a tracker's connection, work and Bluetooth flags. Equals treats two
 * snapshots as equal when all four fields match.
 */
using System;

namespace PelsaRix
{
	public class BatteryTrackerStatus : IEquatable<BatteryTrackerStatus>
	{
		public bool Connected;
		public WorkStatus WorkStatus;
		public bool BluetoothOff;
		public bool IsReconstructingTimestamp;

		public bool Equals (BatteryTrackerStatus other)
		{
			return Connected == other.Connected && WorkStatus == other.WorkStatus && BluetoothOff == other.BluetoothOff  && IsReconstructingTimestamp == other.IsReconstructingTimestamp;
		}
	}
}
