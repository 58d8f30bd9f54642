/*
 * Translates a tree of query clauses into a Lucene Query. Create dispatches on the clause's
 * runtime type to one builder per kind, and the group builder calls Create again for each child,
 * so nested groups become nested BooleanQuery objects. Set clauses and some comparisons call the
 * reader's GetStringIndex for the field before building a constant-score filter query. Expression
 * clauses are parsed as query syntax with an analyzer made for the clause's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lucene.Net.Analysis;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Oblanor.Storage.Index.Api;

namespace Oblanor.Storage.Index.Provider
{
    internal class LuceneQueryBuilder
    {
        private readonly LuceneIndexReader reader;

        public LuceneQueryBuilder(LuceneIndexReader reader)
        {
            this.reader = reader;
        }

        public Query Create(QueryClause clause)
        {
            if (clause == null)
            {
                throw new ArgumentNullException("clause");
            }

            Query query;
            if (clause is QueryCompareClause)
            {
                query = CreateCompare((QueryCompareClause)clause);
            }
            else if (clause is QuerySetClause)
            {
                query = CreateSetClause((QuerySetClause)clause);
            }
            else if (clause is QueryGroupClause)
            {
                query = CreateGroup((QueryGroupClause)clause);
            }
            else if (clause is QueryExpressionClause)
            {
                query = CreateExpression((QueryExpressionClause)clause);
            }
            else
            {
                throw new Exception("Unknown clause type: " + clause.GetType().FullName);
            }

            // The boost is set after the builder returns, so for a group with one child the
            // child's own boost is overwritten: a child with boost 2 in a group with boost 1 ends
            // up with boost 1.
            query.Boost = clause.Boost;

            return query;
        }

        private Query CreateGroup(QueryGroupClause clause)
        {
            // A null or empty clause list matches every document, whatever the operator, NOT
            // included.
            if (clause.Clauses == null || clause.Clauses.Count == 0)
            {
                return new MatchAllDocsQuery();
            }

            Query query;

            if (clause.Operator == QueryGroupOperator.Not)
            {
                if (clause.Clauses.Count > 1)
                {
                    throw new QueryException("Query clause error: more than a single clause with NOT");
                }
                // NOT accepts exactly one clause and yields a BooleanQuery that matches all
                // documents but those of its MUST_NOT clause.
                BooleanQuery result = new BooleanQuery();
                result.Add(new MatchAllDocsQuery(), Occur.MUST);
                query = Create(clause.Clauses[0]);
                result.Add(query, Occur.MUST_NOT);
                return result;
            }

            // A single clause is returned unwrapped instead of as a one-clause BooleanQuery.
            if (clause.Clauses.Count== 1)
            {
                return Create(clause.Clauses[0]);
            }

            Occur occur;
            // Only And maps to MUST; Or and any other operator besides Not give SHOULD, so at
            // least one child must match.
            switch (clause.Operator)
            {
                case QueryGroupOperator.And:
                    occur = Occur.MUST;
                    break;
                default:
                    occur = Occur.SHOULD;
                    break;
            }

            BooleanQuery booleanQuery = new BooleanQuery();
            foreach (QueryClause queryClause in clause.Clauses)
            {
                Query subQuery = Create(queryClause);
                booleanQuery.Add(subQuery, occur);
            }

            return booleanQuery;
        }

        private Query CreateSetClause(QuerySetClause clause)
        {
            // Only a null collection is rejected here; an empty one is handed on to the filter.
            if (clause.Values == null)
            {
                throw new QueryException("Collection must not be empty for operator " + (clause.IsNotIn ? "NOT IN" : "IN"));
            }

            reader.GetStringIndex(clause.Field);

            // IsNotIn is inverted into the filter's include flag, and ConstantScoreQuery gives
            // every match the same score.
            return new ConstantScoreQuery(new LuceneContainsFilter(clause.Field, !clause.IsNotIn, clause.Values));
        }

        private Query CreateExpression(QueryExpressionClause clause)
        {
            // With no culture given, null is passed on to CreateAnalyzer.
            CultureInfo culture = null;
            if (clause.Culture != null)
            {
                culture = CultureInfo.GetCultureInfo(clause.Culture);
            }

            // The analyzer is disposed when the using block ends, which is only after Parse has
            // returned or thrown.
            using (Analyzer analyzer = reader.Index.CreateAnalyzer (culture))
            {
                QueryParser parser = new QueryParser(LuceneIndex.LUCENE_VERSION, clause.Field, analyzer);
                // Lets terms such as "*son" start with a wildcard.
                parser.AllowLeadingWildcard = true;
                // Decides how unmarked terms combine: "red car" means red AND car with
                // UseAndOperator, red OR car without it.
                parser.DefaultOperator = clause.UseAndOperator ? Operator.AND : Operator.OR;

                try
                {
                    return parser.Parse(clause.Value);
                }
                catch (ParseException e)
                {
                    // The parser's exception is wrapped together with the expression text.
                    throw new QueryExpressionParseException("Invalid expression '" + clause.Value + "'", e);
                }
            }
        }

        private Query CreateCompare(QueryCompareClause clause)
        {
            string val = clause.Value;
            // A null value is supported only with EQ and NE, which become an include flag of true
            // or false for the exists filter.
            if (val == null)
            {
                Boolean include;
                switch (clause.Operator)
                {
                    case QueryCompareOperator.EQ:
                        include = true;
                        break;
                    case QueryCompareOperator.NE:
                        include = false;
                        break;
                    default:
                        throw new QueryException("Compare operator not supported for NULLs: " + clause.Operator);
                }
                reader.GetStringIndex(clause.Field);
                return new ConstantScoreQuery(new LuceneExistsFilter(clause.Field, include, val));
            }

            switch (clause.Operator)
            {
                case QueryCompareOperator.EQ:
                    // The value goes into the TermQuery without analysis, so it must equal an
                    // indexed term exactly.
                    return new TermQuery(new Term(clause.Field, val));
                case QueryCompareOperator.NE:
                    reader.GetStringIndex(clause.Field);
                    return new ConstantScoreQuery(new LuceneExistsFilter(clause.Field, false, val));
                case QueryCompareOperator.Wildcard:
                    return new WildcardQuery(new Term(clause.Field, val));
                case QueryCompareOperator.GE:
                    // A null range end leaves that side open; the bounds compare terms as strings,
                    // so GT "m" excludes "m" but includes "ma".
                    return TermRangeQuery.NewStringRange(clause.Field, val, null, true, true);
                case QueryCompareOperator.GT:
                    return TermRangeQuery.NewStringRange(clause.Field, val, null, false, true);
                case QueryCompareOperator.LE:
                    return TermRangeQuery.NewStringRange(clause.Field, null, val, true, true);
                case QueryCompareOperator.LT:
                    // The open lower end's inclusive flag has no effect; only the upper bound is
                    // exclusive here.
                    return TermRangeQuery.NewStringRange(clause.Field, null, val, true, false);
                default:
                    throw new QueryException("Compare operator not supported for strings: " + clause.Operator);
            }
        }

    }
}
