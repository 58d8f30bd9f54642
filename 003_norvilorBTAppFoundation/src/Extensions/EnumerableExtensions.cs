/*
 * Adds batching of a sequence into fixed-size arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace norvilor.BTApp.Foundation.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Being an iterator, the method runs the null check only when enumeration starts. Each
        /// full chunk is copied with ToArray before the list is reused; e.g. five items with size 2
        /// give [a,b], [c,d], [e]. A size of 0 never matches the count, so everything lands in one
        /// final chunk.
        /// </summary>
        public static IEnumerable<T[]> Chunk<T>(this IEnumerable<T> source, int maxChunkSize)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            List<T> chunk = new List<T>(maxChunkSize);

            using (var e = source.GetEnumerator())
            {
                while (e.MoveNext())
                {
                    chunk.Add(e.Current);
                    if (chunk.Count == maxChunkSize)
                    {
                        yield return chunk.ToArray();
                        chunk.Clear();
                    }
                }
                if (chunk.Count > 0)
                {
                    yield return chunk.ToArray();
                }
            }
        }
    }
}
