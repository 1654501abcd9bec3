/*
 * Immutable progress report for one work item: a stage label, completed and total units, and
 * estimated seconds remaining, compared field by field.
 */
using System;
namespace PelsaRix
{
	public class WorkStatus : IEquatable<WorkStatus>
	{
		public WorkType WorkType { get; }
		public string CurrentStage { get; }
		public int CompletedUnits { get; }
		public int TotalUnits { get; }
		public int EstimatedSecondsRemaining { get; }

		public WorkStatus (WorkType type, string currentStage, int completedUnits, int totalUnits, int estimatedSeconds = 0)
		{
			this.WorkType = type;
			CurrentStage = currentStage;
			CompletedUnits = completedUnits;
			TotalUnits = totalUnits;
			EstimatedSecondsRemaining = estimatedSeconds;
		}

		public bool Equals (WorkStatus other)
		{
			return WorkType == other.WorkType && CurrentStage == other.CurrentStage && CompletedUnits == other.CompletedUnits && TotalUnits == other.TotalUnits && EstimatedSecondsRemaining == other.EstimatedSecondsRemaining;
		}

		public override string ToString ()
		{
			// The percentage uses float division, so 3 of 12 prints 25. A TotalUnits of zero
			// prints NaN or Infinity rather than throwing.
			return $"{WorkType} - {CurrentStage} - {CompletedUnits}/{TotalUnits} - {(float)CompletedUnits / (float)TotalUnits * 100f}";
		}
	}
}
