/*
 * Lets a Queue take a whole sequence in one call.
 */
using System.Collections.Generic;

namespace MideVioronics.TinyCLR.VisualStudio.ProjectSystem.Extensions
{
    public static class QueueExtensions
    {
        /// <summary>
        /// Enqueues in enumeration order, so the first item of range is dequeued before the others.
        /// </summary>
        public static void Enqueue<T>(this Queue<T> self, IEnumerable<T> range)
        {
            foreach (var item in range)
                self.Enqueue(item);
        }
    }
}
