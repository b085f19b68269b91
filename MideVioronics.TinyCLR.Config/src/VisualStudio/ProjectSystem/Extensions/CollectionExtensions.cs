/*
 * Gives any ICollection a bulk Add overload that takes a whole sequence in one call.
 */
using System.Collections.Generic;

namespace MideVioronics.TinyCLR.VisualStudio.ProjectSystem.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Items are added one by one in enumeration order, so if an Add throws, the earlier items
        /// stay in the collection.
        /// </summary>
        public static void Add<T>(this ICollection<T> self, IEnumerable<T> range)
        {
            foreach (var item in range)
                self.Add(item);
        }
    }
}
