/*
 * Produces autocomplete suggestions for a typed pattern. The pattern is split into completed words
 * and a trailing partial word; the completed words are ANDed with the caller's query to narrow the
 * candidate documents. Terms of each search field that match the partial word by prefix, or
 * fuzzily, are then counted within those documents and kept in a bounded priority queue. The kept
 * terms are merged across fields, stripped of the typed words, cut to Top, optionally sorted by
 * value, and given the typed text back as a prefix. The reader and parameters passed to the
 * constructor are the only state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Oblanor.Storage.Index.Api;
using Oblanor.Storage.Index.Api.Query;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// <see cref="SuggestionSeeker"/> class.
    /// </summary>
    class SuggestionSeeker
    {
        /// <summary>
        /// Shared empty result returned by every early exit of GetSuggestions.
        /// </summary>
        private static readonly LuceneOccurrence[] EMPTY_OCCURRENCES = new LuceneOccurrence[0];

        private readonly IndexReader reader;

        private readonly SuggestionParameters parameters;

        /// <summary>
        /// Initializes a new instance of the <see cref="SuggestionSeeker"/> class.
        /// </summary>
        /// <param name="reader">The <see cref="IndexReader"/>.</param>
        /// <param name="parameters">The parameters.</param>
        public SuggestionSeeker(IndexReader reader, SuggestionParameters parameters)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        /// <summary>
        /// Returns null when the pattern is null or contains any query-syntax or control character;
        /// the caller treats that as no suggestions. Otherwise it splits on spaces only, drops
        /// empty entries and lowercases each word, so "Red  Car" gives ["red", "car"] and "   "
        /// gives an empty list.
        /// </summary>
        private IList<string> AnalyzeQueryPattern(string pattern)
        {
            if (pattern == null || pattern.IndexOfAny(new[] { '(', ')', '[', ']', '{', '}', '&', '|', '+', '-', '!', '\r', '\n', '\t', '\\', '^', '"', '*', '?', '~' }) >= 0)
            {
                return null;
            }

            String[] split = pattern.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < split.Length; i++)
            {
                split[i] = split[i].ToLowerInvariant();
            }

            return split;
        }

        /// <summary>
        /// An empty or null suffix enumerates every term through an empty prefix. With FuzzyMatch
        /// on, terms are matched fuzzily using the configured minimum similarity and prefix length;
        /// otherwise they are matched as a plain prefix.
        /// </summary>
        private FilteredTermsEnum CreateTermEnum(string fieldName, string suffix)
        {
            TermsEnum termsEnum = LuceneFieldIndex.GetTermsEnum(this.reader, fieldName);
            if (String.IsNullOrEmpty(suffix))
            {
                return new PrefixTermsEnum(termsEnum, new BytesRef(""));
            }
            else if (parameters.FuzzyMatch)
            {
                Term term = new Term(fieldName, suffix);
                return new FuzzyPrefixTermEnum(termsEnum, term, parameters.FuzzyMinSimilarity, parameters.FuzzyPrefixLength);
            }
            else
            {
                return new PrefixTermsEnum(termsEnum, new BytesRef(suffix));
            }
        }

        /// <summary>
        /// A trailing '~' gives a fuzzy query on the text without the tilde, '*' or '?' gives a
        /// wildcard query, and anything else gives an exact term query. Words arriving from
        /// GetSuggestions have already passed AnalyzeQueryPattern, so they contain none of these
        /// characters and always become term queries.
        /// </summary>
        private static Query CreateQuery(string fieldName, string termString)
        {
            if (String.IsNullOrWhiteSpace(termString))
            {
                throw new ArgumentException("Term string must not be null or empty");
            }

            if (termString.EndsWith("~"))
            {
                return new FuzzyQuery(new Term(fieldName, termString.Substring(0, termString.Length - 1)));
            }
            else if (termString.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                return new WildcardQuery(new Term(fieldName, termString));
            }
            else
            {
                return new TermQuery(new Term(fieldName, termString));
            }
        }

        /// <summary>
        /// With several search fields the word is a SHOULD clause per field, so a document matches
        /// if any field holds the word.
        /// </summary>
        private Query CreateQuery(string termString)
        {
            if (parameters.SearchFields == null || parameters.SearchFields.Count == 0)
            {
                throw new ArgumentException("Field names must not be null or empty");
            }
            else if (parameters.SearchFields.Count == 1)
            {
                return CreateQuery(parameters.SearchFields[0], termString);
            }
            else
            {
                BooleanQuery query = new BooleanQuery();
                foreach (string fieldName in parameters.SearchFields)
                {
                    Query should = CreateQuery(fieldName, termString);
                    query.Add(should, Occur.SHOULD);
                }

                return query;
            }
        }

        /// <summary>
        /// Each word becomes a MUST clause, so a document has to contain every typed word, each in
        /// some search field.
        /// </summary>
        private Query CreateQuery(IList<string> terms)
        {
            if (terms == null || terms.Count == 0)
            {
                throw new ArgumentException("Number of terms must not be null or empty");
            }
            else if (terms.Count == 1)
            {
                return CreateQuery(terms[0]);
            }
            else
            {
                BooleanQuery query = new BooleanQuery();
                for (int i = 0; i < terms.Count; i++)
                {
                    Query must = CreateQuery(terms[i]);
                    query.Add(must, Occur.MUST);
                }

                return query;
            }
        }

        /// <summary>
        /// Returns how many leading characters of the raw pattern come before the suffix and must
        /// be put back in front of each suggestion. It returns -1 when the pattern is rejected. For
        /// example, "Red Ca" gives prefixes ["red"], suffix "ca" and 4; "Red " gives ["red"], ""
        /// and 4; "Car" gives no prefixes, "car" and 0.
        /// </summary>
        private int SplitPattern(string pattern, out IList<string> prefixes, out string suffix)
        {
            // Without analysis the raw pattern, even null, becomes the suffix unchanged, and no
            // word filter is applied.
            if (!parameters.Analyze)
            {
                prefixes = null;
                suffix = pattern;

                return 0;
            }

            IList<string> terms = AnalyzeQueryPattern(pattern);
            if (terms == null)
            {
                prefixes = null;
                suffix = null;

                return -1;
            }
            else if (terms.Count == 0)
            {
                prefixes = null;
                suffix = "";

                return 0;
            }

            int lastSpaceIndex = pattern.LastIndexOf(' ');
            // A trailing space means the last word is finished. Every word then becomes a filter,
            // and the suggestion is an entirely new next word.
            if (lastSpaceIndex == pattern.Length - 1)
            {
                prefixes = terms;
                suffix = "";

                return pattern.Length;
            }
            else if (terms.Count == 1)
            {
                prefixes = null;
                suffix = terms[0];

                return 0;
            }

            // Only the last word stays partial. The returned length includes the last space, so
            // the original casing and spacing of the earlier words can be restored from the
            // pattern.
            prefixes = terms.Take(terms.Count - 1).ToList();
            suffix = terms.Last();

            return lastSpaceIndex + 1;
        }

        /// <summary>
        /// Gets the suggestions.
        /// </summary>
        /// <param name="query">The query.</param>
        /// <param name="pattern">The pattern.</param>
        /// <param name="token">The <see cref="CancellationToken"/>.</param>
        /// <returns>The array of occurrences.</returns>
        public LuceneOccurrence[] GetSuggestions(Query query, string pattern, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            if (parameters.SearchFields == null || parameters.SearchFields.Count == 0)
            {
                return EMPTY_OCCURRENCES;
            }

            // A negative position means the pattern was rejected by analysis.
            int splitPosition = SplitPattern(pattern, out var prefixes, out string suffix);
            if (splitPosition < 0)
            {
                return EMPTY_OCCURRENCES;
            }

            // The typed words narrow the caller's query; a null query is simply replaced by the
            // word filter.
            if (prefixes != null && prefixes.Count > 0)
            {
                Query filter = CreateQuery(prefixes);
                if (query == null)
                {
                    query = filter;
                }
                else
                {
                    BooleanQuery andQuery = new BooleanQuery();
                    andQuery.Add(query, Occur.MUST);
                    andQuery.Add(filter, Occur.MUST);
                    query = andQuery;
                }
            }

            // The queue holds more than Top because results from different fields are merged and
            // the typed words are removed later. For example, Top 5 with 2 fields gives 5*2*2+10 =
            // 30.
            int maxOccurrences = parameters.Top * parameters.SearchFields.Count * parameters.SearchFields.Count + 10;
            SuggestionTopOccurrences topOccurrences = new SuggestionTopOccurrences(maxOccurrences);

            // Count threshold a term must exceed to be considered. It stays 0 while the queue has
            // room, because InsertWithOverflow returns null then; once an entry is pushed out or
            // refused, that entry's count becomes the new threshold.
            int minCount = 0;

            Stopwatch st = Stopwatch.StartNew();

            using (SuggestionDocumentFilter docFilter = SuggestionDocumentFilter.Create(this.reader, query, token))
            {
                st.Stop();

                // No document matches the query and typed words, so no term can have a non-zero
                // filtered count.
                if (docFilter.Count == 0)
                {
                    return EMPTY_OCCURRENCES;
                }

                foreach (string fieldName in parameters.SearchFields)
                {
                    token.ThrowIfCancellationRequested();

                    st.Restart();

                    int termCount = 0;
                    var termEnum = CreateTermEnum(fieldName, suffix);
                    while (termEnum.MoveNext())
                    {
                        token.ThrowIfCancellationRequested();

                        termCount++;

                        // fast filter on term count
                        int count = termEnum.DocFreq;
                        // The index-wide frequency is checked first, so terms that are already too
                        // rare skip the costlier filtered count.
                        if (count <= minCount)
                        {
                            continue;
                        }

                        // adapt the count to the document filter
                        count = docFilter.DocFreq(new Term(fieldName, termEnum.Term));
                        if (count <= minCount)
                        {
                            continue;
                        }

                        // A plain prefix match counts as no difference.
                        float similarity = (termEnum as FuzzyPrefixTermEnum)?.Similarity() ?? 1.0f;

                        var so = new SuggestionOccurrence(termEnum.Term.Utf8ToString(), count, similarity);
                        so = topOccurrences.InsertWithOverflow(so);
                        minCount = (so == null) ? 0 : so.Count;
                    }

                    st.Stop();
                }
            }

            token.ThrowIfCancellationRequested();

            // Pop drains the queue from the least-ranked entry up; this order is discarded by the
            // sorts below.
            var occurrences = new SuggestionOccurrence[topOccurrences.Count];
            for (int i = 0; i < occurrences.Length; i++)
            {
                occurrences[i] = topOccurrences.Pop();
            }

            // The same term can come from several fields, so its counts are summed into one
            // occurrence.
            var sortedOccurrences = occurrences
                .GroupBy(o => o.Term)
                .Select(g => new LuceneOccurrence(g.Key, g.Sum(t => t.Count)))
                .ToArray();

            // Words the user has already typed are not offered again as suggestions.
            if (prefixes != null)
            {
                // the end result must not contain any of the prefixes
                sortedOccurrences = sortedOccurrences
                    .Where(o => !prefixes.Contains(o.Value))
                    .ToArray();
            }

            // sort occurrences by count descending
            Array.Sort(sortedOccurrences, LuceneOccurrenceComparer.CountDescending);

            // take the X most frequent

            sortedOccurrences = sortedOccurrences
                .Take(parameters.Top)
                .ToArray();

            // Sort by search string
            if (parameters.SortByValue)
            {
                // Applied after the Top cut, so it only reorders the most frequent terms already
                // chosen.
                Array.Sort(sortedOccurrences, LuceneOccurrenceComparer.Value);
            }

            // restore original pattern in case we analyzed it
            if (splitPosition > 0)
            {
                // Puts the typed text back in front of each suggestion, so "Red Ca" with term
                // "car" gives "Red car".
                string pre = pattern.Substring(0, splitPosition);
                for (int i = 0; i < sortedOccurrences.Length; i++)
                {
                    sortedOccurrences[i] = new LuceneOccurrence(pre + sortedOccurrences[i].Value, sortedOccurrences[i].Count);
                }
            }

            return sortedOccurrences;
        }
    }
}
