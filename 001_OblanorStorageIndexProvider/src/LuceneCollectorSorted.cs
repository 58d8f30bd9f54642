/*
 * Collects every hit together with its score, growing two parallel arrays by doubling, and on
 * request returns one page of document numbers from the highest score down. Max limits only the
 * page size, not how many hits are collected.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using System;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class LuceneCollectorSorted : LuceneCollector
    {
        private const int INITIAL_SIZE = 16; // 2^4

        private readonly int max;

        private int[] documents;
        private float[] scores;

        private int count;

        public LuceneCollectorSorted(int max) : base()
        {
            this.max = max;

            this.count = 0;
            this.documents = new int[INITIAL_SIZE];
            this.scores = new float[INITIAL_SIZE];
        }

        public sealed override bool AcceptsDocsOutOfOrder => true;

        public override int Count => this.count;

        public override void CollectInternal(int doc)
        {
            if (count == documents.Length)
            {
                int size = documents.Length * 2;
                Array.Resize<int>(ref this.documents, size);
                Array.Resize<float>(ref this.scores, size);
            }

            documents[count] = doc;
            // Reads the score from the scorer the searcher set for the current segment.
            scores[count] = Scorer.GetScore();
            count++;
        }

        public override int[] GetDocuments(int skip)
        {
            if (skip < 0)
            {
                skip = 0;
            }

            if (skip >= count)
            {
                return LuceneCollector.EMPTY;
            }

            // Sorts ascending by score and moves the documents in step, so the stored arrays stay
            // sorted after this call. Equal scores keep no defined order.
            Array.Sort<float, int>(this.scores, this.documents, 0, this.count);
            int resultCount = Math.Min(count - skip, max > 0 ? max : int.MaxValue);
            int[] result = new int[resultCount];
            // Example: count 10, skip 2 and max 3 give resultCount 3 and copy positions 5 to 7;
            // reversed, these are the third to fifth highest scores.
            Array.Copy(this.documents, count - resultCount - skip, result, 0, resultCount);
            Array.Reverse(result);
            return result;
        }
    }
}
