/*
 * Models an organization's notification setting with value equality over id, name and flag.
 */
using System;

namespace PelsaRix
{
	[Serializable]
	public class OrgNotification : IEquatable<OrgNotification>
	{
		/// <summary>
		/// Nullable with default true; two nulls compare equal, but null never equals true or
		/// false.
		/// </summary>
		public bool? Notify { get; set; } = true;

		public string Id { get; set; }
		public string Name { get; set; }

		public bool Equals(OrgNotification other)
		{
			if (ReferenceEquals(other, null))
				return false;

			if (ReferenceEquals(this, other))
				return true;

			return Equals(Id, other.Id) && Equals(Name, other.Name) && Notify.Equals(other.Notify);
		}

		public override bool Equals(object other) => Equals(other as OrgNotification);

		/// <summary>
		/// Checks the left side for null first so Equals is never called on null.
		/// </summary>
		public static bool operator ==(OrgNotification a, OrgNotification b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);

		public static bool operator !=(OrgNotification a, OrgNotification b) => !(a == b);

		/// <summary>
		/// XORs the same fields Equals compares, so equal instances hash alike.
		/// </summary>
		public override int GetHashCode() => (Id?.GetHashCode() ?? 0) ^ (Name?.GetHashCode() ?? 0) ^ (Notify.HasValue ? Notify.GetHashCode() : 0);
	}
}
