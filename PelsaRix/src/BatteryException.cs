/*
 * Holds the string codes for battery exception kinds and a comparer that sorts closed exception
 * states ahead of open ones. It also defines the SQLite record for the BatteryException table and
 * a subclass that exposes its State as an enum and converts implicitly to LocalException.
 * WriteWrapper maps the same table, but only reads through a wrapped record.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;
namespace PelsaRix
{
	/// <summary>
	/// Each code's string value equals its constant name, so a code read back from the
	/// ExceptionType column matches the constant exactly.
	/// </summary>
	public class BatteryExceptionType
	{
		public const string AVG_BATTERY_VOLTAGE_LOW = "AVG_BATTERY_VOLTAGE_LOW";

		public const string AVG_BATTERY_VOLTAGE_HIGH = "AVG_BATTERY_VOLTAGE_HIGH";

		public const string HALF_BATTERY_VOLTAGE_IMBALANCE = "HALF_BATTERY_VOLTAGE_IMBALANCE";

		public const string AVG_AMBIENT_TEMP_LOW = "AVG_AMBIENT_TEMP_LOW";

		public const string AVG_AMBIENT_TEMP_HIGH = "AVG_AMBIENT_TEMP_HIGH";

		public const string AVG_FLUID_LEVEL_LOW = "AVG_FLUID_LEVEL_LOW";

		public const string BATTERY_ANGLE = "BATTERY_ANGLE";

		public const string BATTERY_IMPACT = "BATTERY_IMPACT";

		public const string POWER_LOSS = "POWER_LOSS";

		public const string PROBE_HW_ERROR = "PROBE_HW_ERROR";

		public const string ACCELEROMETER_HW_ERROR = "ACCELEROMETER_HW_ERROR";
	}
	public class ExceptionOngoingSorter : IComparer<BatteryExceptionState>
	{
		/// <summary>
		/// Ongoing and Pending count as open and every other state as closed. When exactly one side
		/// is open, the closed one sorts first: a closed x against an Ongoing y returns -1. Two
		/// open or two closed states return 0, so this comparer never orders states within the same
		/// group.
		/// </summary>
		public int Compare(BatteryExceptionState x, BatteryExceptionState y)
		{
			bool xIsOpen = x == BatteryExceptionState.Ongoing || x == BatteryExceptionState.Pending;
			bool yIsOpen = y == BatteryExceptionState.Ongoing || y == BatteryExceptionState.Pending;
			// XOR is true only when exactly one of the two states is open.
			if (xIsOpen ^ yIsOpen)
			{
				if (!xIsOpen)
				{
					return -1;
				}
				return 1;
			}
			return 0;
		}
	}
	public class BatteryException : BatteryExceptionRecord, IBatteryException
	{
		/// <summary>
		/// SQLite maps this enum view, not the int on the base class it hides, as the State column
		/// (stored as its int). It casts in both directions.
		/// </summary>
		[Indexed]
		public new BatteryExceptionState State
		{
			get
			{
				return (BatteryExceptionState)base.State;
			}
			set
			{
				base.State = (int)value;
			}
		}

		public BatteryException()
		{
		}

		/// <summary>
		/// Copies the eight record fields into a new LocalException. State passes through as the
		/// enum, not the stored int.
		/// </summary>
		public static implicit operator LocalException(BatteryException e)
		{
			return new LocalException
			{
				BatteryId = e.BatteryId,
				ExceptionType = e.ExceptionType,
				FirstValue = e.FirstValue,
				Id = e.Id,
				ResolvedAt = e.ResolvedAt,
				LastObservedAt = e.LastObservedAt,
				StartedAt = e.StartedAt,
				State = e.State
			};
		}
	}

	[Table("BatteryException")]
	public class BatteryExceptionRecord : IRecordType
	{
		[PrimaryKey]
		[MaxLength(36)]
		public string Id { get; set; }

		[Indexed]
		[MaxLength(36)]
		[NotNull]
		public string BatteryId { get; set; }

		[Indexed]
		public int State { get; set; }

		[Indexed]
		public string ExceptionType { get; set; }

		public DateTime StartedAt { get; set; }

		public DateTime LastObservedAt { get; set; }

		public DateTime? ResolvedAt { get; set; }

		public int? FirstValue { get; set; }

		[Table("BatteryException")]
		public class WriteWrapper
		{
			public BatteryExceptionRecord Content;

			public string Id
			{
				get
				{
					return Content.Id;
				}
				set
				{
				}
			}

			public string BatteryId
			{
				get
				{
					return Content.BatteryId;
				}
				set
				{
				}
			}

			public int State
			{
				get
				{
					return Content.State;
				}
				set
				{
				}
			}

			public string ExceptionType
			{
				get
				{
					return Content.ExceptionType;
				}
				set
				{
				}
			}

			public DateTime StartedAt
			{
				get
				{
					return Content.StartedAt;
				}
				set
				{
				}
			}

			public DateTime LastObservedAt
			{
				get
				{
					return Content.LastObservedAt;
				}
				set
				{
				}
			}

			public DateTime? ResolvedAt
			{
				get
				{
					return Content.ResolvedAt;
				}
				set
				{
				}
			}

			public int? FirstValue
			{
				get
				{
					return Content.FirstValue;
				}
				set
				{
				}
			}
		}
	}
}
