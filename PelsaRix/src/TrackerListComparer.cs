/*
 * Compares string lists as unordered collections. The XOR of element hashes ignores order, so
 * lists holding the same items hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
	class TrackerListComparer : IEqualityComparer<IList<string>>
	{
		public bool Equals (IList<string> x, IList<string> y)
		{
			return x.Count == y.Count && x.All (y.Contains);
		}

		public int GetHashCode (IList<string> obj)
		{
			int xor = 0;
			foreach (var s in obj)
			{
				xor ^= s.GetHashCode ();
			}
			return xor;
		}
	}
}
