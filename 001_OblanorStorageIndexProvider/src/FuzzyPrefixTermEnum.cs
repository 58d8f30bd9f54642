using Lucene.Net.Index;
using Lucene.Net.Util;
using System;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class FuzzyPrefixTermEnum : FilteredTermsEnum
    {
        private readonly string prefix;
        private readonly string text;

        private float similarity;

        private readonly LevenshteinDistance levenshtein;
        private readonly float minSimilarity;

        /// <summary>
        /// Enumerates terms of the field that start with the exact prefix and whose remaining text
        /// is similar enough to the rest of the query text. The terms enum holds the terms of the
        /// term's field.
        /// </summary>
        public FuzzyPrefixTermEnum(TermsEnum termsEnum, Term term, float minSimilarity, int prefixLength) : base(termsEnum)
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

            int length = term.Text.Length;
            int prefixEnd = prefixLength <= length ? prefixLength : length;
            this.prefix = term.Text.Substring(0, prefixEnd);
            this.text = term.Text.Substring(prefixEnd);
            this.levenshtein = new LevenshteinDistance(this.text);
            // Starts at the first term at or after the prefix. Terms are sorted, so all candidates
            // follow it.
            this.SetInitialSeekTerm(new BytesRef(this.prefix));
        }

        protected override AcceptStatus Accept(BytesRef term)
        {
            // The enumeration covers one field. The first term outside the prefix ends it,
            // because no later term can match.
            string termText = term.Utf8ToString();
            if (termText.StartsWith(this.prefix))
            {
                // The candidate tail is cut to the query tail's length, so extra trailing
                // characters do not lower the score.
                int count = Math.Min(this.text.Length, termText.Length - this.prefix.Length);

                var txt = termText.AsSpan().Slice(this.prefix.Length, count);
                float tailSimilarity = this.levenshtein.GetSimilarity(txt);

                // The prefix counts as a perfect match. Example: prefix length 2, tail length 3
                // and tail similarity 2/3 give (2 + 2) / 5 = 0.8.
                this.similarity = ((tailSimilarity * this.text.Length) + this.prefix.Length) / (this.text.Length + this.prefix.Length);
                return this.similarity >= this.minSimilarity ? AcceptStatus.YES : AcceptStatus.NO;
            }
            return AcceptStatus.END;
        }

        public float Similarity()
        {
            return this.similarity;
        }
    }
}
