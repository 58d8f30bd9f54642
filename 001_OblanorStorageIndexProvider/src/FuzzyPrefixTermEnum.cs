using Lucene.Net.Index;
using Lucene.Net.Search;
using System;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class FuzzyPrefixTermEnum : FilteredTermEnum
    {
        private readonly string field;
        private readonly string prefix;
        private readonly string text;

        private float similarity;
        private bool endEnum;
        private bool isDisposed;

        private readonly LevenshteinDistance levenshtein;
        private readonly float minSimilarity;

        /// <summary>
        /// Enumerates terms of the field that start with the exact prefix and whose remaining text
        /// is similar enough to the rest of the query text.
        /// </summary>
        public FuzzyPrefixTermEnum(IndexReader reader, Term term, float minSimilarity, int prefixLength)
        {
            // Clamps the threshold to 0..1 and the prefix length to 0..text length, so Substring
            // never throws.
            if (minSimilarity >= 1.0f)
            {
                minSimilarity = 1.0f;
            }
            else if (minSimilarity < 0.0f)
            {
                minSimilarity = 0.0f;
            }
            if (prefixLength < 0)
            {
                prefixLength = 0;
            }
            this.minSimilarity = minSimilarity;
            this.field = term.Field;

            int length = term.Text.Length;
            int num = prefixLength <= length ? prefixLength : length;
            this.prefix = term.Text.Substring(0, num);
            this.text = term.Text.Substring(num);
            this.levenshtein = new LevenshteinDistance(this.text);
            // Starts at the first term at or after the prefix. Terms are sorted, so all candidates
            // follow it.
            this.SetEnum(reader.Terms(new Term(term.Field, this.prefix)));
        }

        protected override bool TermCompare(Term term)
        {
            // Lucene interns field names, so reference comparison is enough. The first term
            // outside the field or prefix ends the enumeration, because no later term can match.
            if ((object)this.field == (object)term.Field && term.Text.StartsWith(this.prefix))
            {
                // The candidate tail is cut to the query tail's length, so extra trailing
                // characters do not lower the score.
                int count = Math.Min(this.text.Length, term.Text.Length - this.prefix.Length);

                var txt = term.Text.AsSpan().Slice(this.prefix.Length, count);
                float dist = this.levenshtein.GetSimilarity(txt);

                // The prefix counts as a perfect match. Example: prefix length 2, tail length 3
                // and tail similarity 2/3 give (2 + 2) / 5 = 0.8.
                this.similarity = ((dist * this.text.Length) + this.prefix.Length) / (this.text.Length + this.prefix.Length);
                return this.similarity >= this.minSimilarity;
            }
            this.endEnum = true;
            return false;
        }

        public override float Difference()
        {
            return this.similarity;
        }

        public override bool EndEnum()
        {
            return this.endEnum;
        }

        protected override void Dispose(bool disposing)
        {
            if (this.isDisposed)
            {
                return;
            }
            this.isDisposed = true;
            base.Dispose(disposing);
        }
    }
}
