/*
 * Returns a new list holding the collection's items followed by the given item, leaving the
 * original list unchanged.
 */
using System.Collections.Generic;

namespace PelsaRix
{
    public static class ListExtensions
    {
        public static IList<T> NewListCombinedWith<T>(this IList<T> collection, T item)
        {
            var list = new List<T>(collection);
            list.Add(item);
            return list;
        }
    }
}
