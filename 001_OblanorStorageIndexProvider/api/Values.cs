using System;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Api
{
    /// <summary>
    /// A field and a value that identify documents.
    /// </summary>
    public sealed class LuceneTerm : IEquatable<LuceneTerm>
    {
        public LuceneTerm(string fieldName, string value)
        {
            this.FieldName = fieldName;
            this.Value = value;
        }

        public string FieldName { get; }

        public string Value { get; }

        public bool Equals(LuceneTerm other)
        {
            return (other != null) && string.Equals(this.FieldName, other.FieldName, StringComparison.Ordinal) && string.Equals(this.Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as LuceneTerm);
        }

        public override int GetHashCode()
        {
            return ((this.FieldName?.GetHashCode() ?? 0) * 31) ^ (this.Value?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return this.FieldName + ":" + this.Value;
        }
    }

    /// <summary>
    /// Bit 0 is the store setting (set: not stored), bits 1-3 the index setting and bits 4-6 the
    /// term vector setting, each numbered as the Lucene enums.
    /// </summary>
    [Flags]
    public enum LuceneFieldFlags
    {
        /// <summary>
        /// Stored only, not indexed.
        /// </summary>
        Store = 0,

        /// <summary>
        /// Stored and indexed analysed.
        /// </summary>
        AnalyzeIndexAndStore = 2,

        /// <summary>
        /// Stored and indexed as one exact term.
        /// </summary>
        IndexAndStore = 4,

        /// <summary>
        /// The mask of the index setting.
        /// </summary>
        Index = 14,

        /// <summary>
        /// The mask of the term vector setting.
        /// </summary>
        TermVector = 0x70,
    }

    /// <summary>
    /// A value and the number of documents holding it.
    /// </summary>
    public sealed class LuceneOccurrence
    {
        public LuceneOccurrence(string value, int count)
        {
            this.Value = value;
            this.Count = count;
        }

        public string Value { get; }

        public int Count { get; }

        public override string ToString()
        {
            return this.Value + " (" + this.Count + ")";
        }
    }
}

namespace Oblanor.Storage.Index.Api.Query
{
    /// <summary>
    /// Orders occurrences by count (highest first, equal counts by value) or by value.
    /// </summary>
    public sealed class LuceneOccurrenceComparer : IComparer<LuceneOccurrence>
    {
        public static readonly LuceneOccurrenceComparer CountDescending = new LuceneOccurrenceComparer(true);

        public static readonly LuceneOccurrenceComparer Value = new LuceneOccurrenceComparer(false);

        private readonly bool byCount;

        private LuceneOccurrenceComparer(bool byCount)
        {
            this.byCount = byCount;
        }

        public int Compare(LuceneOccurrence x, LuceneOccurrence y)
        {
            if (this.byCount && (x.Count != y.Count))
            {
                return y.Count.CompareTo(x.Count);
            }
            return string.CompareOrdinal(x.Value, y.Value);
        }
    }
}
