/*
 * Adds two small helpers for sequences: an emptiness test and an eager per-item action.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelsaRix
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Any stops at the first element, so at most one item is enumerated.
        /// </summary>
        public static bool Empty<T>(this IEnumerable<T> collection)
        {
            return collection.Any() == false;
        }
        /// <summary>
        /// Runs the action at once on each item in order, unlike deferred LINQ operators.
        /// </summary>
        public static void DoForEach<T>(this IEnumerable<T> collection, Action<T> block)
        {
            foreach (var item in collection)
            {
                block(item);
            }
        }
    }
}
