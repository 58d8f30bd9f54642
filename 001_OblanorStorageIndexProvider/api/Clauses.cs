using System;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Api
{
    /// <summary>
    /// The base of all query clauses.
    /// </summary>
    public abstract class QueryClause
    {
        public float Boost { get; set; } = 1;
    }

    /// <summary>
    /// The second names are the same operators under other names.
    /// </summary>
    public enum QueryCompareOperator
    {
        EQ = 0,
        NE = 1,
        Wildcard = 2,
        GE = 3,
        GT = 4,
        LE = 5,
        LT = 6,

        Equal = EQ,
        Value = EQ,
        InequalityMatch = NE,
        WildcardMatch = Wildcard,
        GreaterThanOrEqualTo = GE,
    }

    /// <summary>
    /// And is the default; Conjunction and Disjunction are other names of And and Or.
    /// </summary>
    public enum QueryGroupOperator
    {
        And = 0,
        Or = 1,
        Not = 2,

        Conjunction = And,
        Disjunction = Or,
    }

    /// <summary>
    /// Compares the terms of one field with a value; a null value tests whether the field exists.
    /// </summary>
    public class QueryCompareClause : QueryClause
    {
        public QueryCompareClause(string field, QueryCompareOperator op, string value)
        {
            this.Field = field;
            this.Operator = op;
            this.Value = value;
        }

        public string Field { get; set; }

        public QueryCompareOperator Operator { get; set; }

        public string Value { get; set; }
    }

    /// <summary>
    /// Matches documents whose field holds one of the values, or none of them with IsNotIn.
    /// </summary>
    public class QuerySetClause : QueryClause
    {
        public string Field { get; set; }

        public IList<string> Values { get; set; }

        public bool IsNotIn { get; set; }
    }

    /// <summary>
    /// Combines clauses; the operator is And unless given.
    /// </summary>
    public class QueryGroupClause : QueryClause
    {
        public QueryGroupClause()
            : this(QueryGroupOperator.And)
        {
        }

        public QueryGroupClause(QueryGroupOperator op)
        {
            this.Operator = op;
            this.Clauses = new List<QueryClause>();
        }

        public QueryGroupOperator Operator { get; set; }

        public IList<QueryClause> Clauses { get; }
    }

    /// <summary>
    /// An expression in query parser syntax, analysed with the stop words of the culture.
    /// </summary>
    public class QueryExpressionClause : QueryClause
    {
        /// <summary>
        /// The default field of the expression.
        /// </summary>
        public string Field { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// A culture name such as "de"; null uses the stop words of no culture.
        /// </summary>
        public string Culture { get; set; }

        public bool UseAndOperator { get; set; }
    }

    /// <summary>
    /// Paging, sorting and the fields to load at once.
    /// </summary>
    public class QueryParameters
    {
        public int Skip { get; set; }

        /// <summary>
        /// 0 returns all matches.
        /// </summary>
        public int Top { get; set; }

        public IList<SortBy> SortBy { get; set; }

        public IList<string> Preloaded { get; set; }
    }

    /// <summary>
    /// The base of all sort options.
    /// </summary>
    public abstract class SortBy
    {
    }

    /// <summary>
    /// Sorts by relevance.
    /// </summary>
    public sealed class SortByScore : SortBy
    {
        public static readonly SortByScore Instance = new SortByScore();

        private SortByScore()
        {
        }
    }

    /// <summary>
    /// Sorts by the terms of one field.
    /// </summary>
    public class SortByField : SortBy
    {
        public SortByField(string name, bool reverse)
        {
            this.Name = name;
            this.Reverse = reverse;
        }

        public string Name { get; set; }

        public string Culture { get; set; }

        public bool Reverse { get; set; }
    }

    /// <summary>
    /// What QuerySuggestions looks in and how many it returns.
    /// </summary>
    public class SuggestionParameters
    {
        public IList<string> SearchFields { get; set; }

        /// <summary>
        /// Splits the search into words; all but the last must match, the last is completed.
        /// </summary>
        public bool Analyze { get; set; }

        public bool FuzzyMatch { get; set; }

        public float FuzzyMinSimilarity { get; set; }

        public int FuzzyPrefixLength { get; set; }

        public int Top { get; set; }

        public bool SortByValue { get; set; }
    }

    /// <summary>
    /// A clause that cannot be turned into a query.
    /// </summary>
    public class QueryException : Exception
    {
        public QueryException(string message)
            : base(message)
        {
        }

        public QueryException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An expression clause whose text does not parse.
    /// </summary>
    public class QueryExpressionParseException : QueryException
    {
        public QueryExpressionParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
