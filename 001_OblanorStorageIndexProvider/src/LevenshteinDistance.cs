/*
 * Computes the edit distance between one fixed target and other texts with the two-row dynamic
 * program, where each insertion, deletion or substitution costs 1. It then turns that distance
 * into a similarity between 0 and 1. Both rows are allocated once per target and reused by every
 * call, so one instance must not serve two calls at once.
 */
using System;

namespace Oblanor.Storage.Index.Provider
{
    public sealed class LevenshteinDistance
    {
        private readonly ReadOnlyMemory<char> target;
        private readonly int n;
        private int[] p;
        private int[] d;

        public LevenshteinDistance(string target) : this(target.AsMemory()) { }

        public LevenshteinDistance(ReadOnlyMemory<char> target)
        {
            this.target = target;
            this.n = target.Length;
            this.p = new int[n + 1];
            this.d = new int[n + 1];
        }

        private void Swap()
        {
            int[] swap = p;
            p = d;
            d = swap;
        }

        /// <summary>
        /// Returns 1 minus the distance over the longer length. Example: "kitten" against "sitting"
        /// has distance 3, so 1 - 3/7 ≈ 0.57. Two empty texts are equal, with similarity 1.
        /// </summary>
        public float GetSimilarity(ReadOnlySpan<char> other)
        {
            int distance = GetDistance(other);
            // Taking the maximum with 1 keeps the divisor above zero when both texts are empty.
            return 1.0f - (float)distance / Math.Max(Math.Max(other.Length, n), 1);
        }

        public int GetDistance(ReadOnlySpan<char> other)
        {
            int m = other.Length;
            if (n == 0 || m == 0)
            {
                // Against an empty text, every character of the other text counts as one
                // insertion.
                return Math.Max(m, n);
            }

            ReadOnlySpan<char> validTarget = this.target.Span;

            int i;
            for (i = 0; i <= n; i++)
            {
                p[i] = i;
            }

            for (int j = 1; j <= m; j++)
            {
                char otherj = other[j - 1];
                d[0] = j;

                for (i = 1; i <= n; i++)
                {
                    int cost = (validTarget[i - 1] == otherj) ? 0 : 1;
                    // Example, target "ab" against "b": row p starts as 0, 1, 2; for 'b', d[0] is
                    // 1, 'a' gives min(2, 2, 1) = 1, and the matching 'b' gives min(2, 3, 1 + 0) =
                    // 1.
                    d[i] = Math.Min(Math.Min(d[i - 1] + 1, p[i] + 1), p[i - 1] + cost);
                }
                // After the swap, p holds the row just filled, which is why the result is read
                // from p[n].
                Swap();
            }
            return p[n];
        }

        public override string ToString()
        {
            return this.target.ToString();
        }
    }
}
