using Lucene.Net.Util;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// <see cref="SuggestionTopOccurrences"/> class.
    /// </summary>
    internal sealed class SuggestionTopOccurrences : PriorityQueue<SuggestionOccurrence>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SuggestionTopOccurrences"/> class.
        /// </summary>
        /// <param name="size">The maximum size of the queue.</param>
        internal SuggestionTopOccurrences(int size) : base(size)
        {
            // The size is fixed here; later inserts past it evict an entry instead of growing.
        }

        /// <summary>
        /// Returns true if <paramref name="so1"/> is less than <paramref name="so2"/>.
        /// </summary>
        /// <param name="so1">The first object.</param>
        /// <param name="so2">The second object.</param>
        /// <returns><code>true</code> if <paramref name="so1"/> is less than <paramref name="so2"/>.</returns>
        protected override bool LessThan(SuggestionOccurrence so1, SuggestionOccurrence so2)
        {
            // Ordering is by ranking, not by count, so the entry evicted on overflow is the lowest
            // ranked one even though the count bar in the seeker is read from it.
            return so1.Ranking < so2.Ranking;
        }
    }
}
