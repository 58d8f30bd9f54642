/*
 * Maps plain objects to Lucene documents and back. InsertOrReplace keys each document by
 * "TypeName|id", stores the whole object as JSON and indexes its type name. It also adds one field
 * per LuceneIndexed property, plus a synonyms field from LuceneSynonym attributes, and finds those
 * properties through the IReflection service. Get, GetAll and Delete rebuild the same key or type
 * filter, and readers only deserialize the JSON. Strings are lowercased before indexing and
 * numbers are prefix-coded, so query values must be prepared the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Oblanor.Storage.Index.Api;

using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;


namespace norvilor.BTApp.Foundation.DataStorage
{
    public static class LuceneDataAccess
    {
        #region Fields


        /// <summary>
        /// Holds the type-qualified key from CreatePrimaryKey, so equal ids of different types
        /// never share a document.
        /// </summary>
        private const string C_fieldIdUniqueIdentifier = "uniqueIdentifier";
        private const string C_fieldIdType = "type";
        private const string C_fieldIdSynonyms = "synonyms";
        /// <summary>
        /// Stored only, never indexed: it carries the full object for deserialization, while
        /// searching uses the other fields.
        /// </summary>
        private const string C_fieldIdJson = "json";


        #endregion


        public static QueryCompareClause SynonymClause(string searchTerm)
        {
            // Lowercases to match the synonyms stored by InsertOrReplace, and wraps the term in *
            // so it can hit inside the "|"-joined list; e.g. "Beta" becomes "*beta*". A null term
            // becomes the pattern "?".
            searchTerm = searchTerm == null ? "?" : ("*" + searchTerm.ToLowerInvariant() + "*");

            return new QueryCompareClause(C_fieldIdSynonyms, QueryCompareOperator.Wildcard, searchTerm);
        }


        internal static void InsertOrReplace(ILuceneIndexWriter indexWriter, Object item, bool autoCommit = true, string json = null)
        {
            // First() throws when the item has no LuceneUniqueIdentifier property, and a null
            // identifier value throws on ToString().
            var primaryKey = ResolvePrimaryKey(item);
            var term = CreateTerm(item.GetType().Name, primaryKey);
            var document = indexWriter.CreateOrUpdate(term);
            
            // A caller-supplied JSON string replaces serialization, so Get later returns whatever
            // that string describes rather than the item's current state.
            document.SetValue(LuceneFieldFlags.Store, C_fieldIdJson, json ?? JsonConvert.SerializeObject(item));
            // Indexed so Get and GetAll can restrict queries to one type name.
            document.SetValue(LuceneFieldFlags.IndexAndStore, C_fieldIdType, item.GetType().Name);

            foreach (var item_lucIndexed in DependencyService.Get<IReflection>().GetAttributedPropertyValues<LuceneIndexed>(item))
            {
                var lucFieldValue = ResolveLuceneStringValue(item_lucIndexed.Type, item_lucIndexed.Value, out bool isBinary);

                if (!string.IsNullOrWhiteSpace(lucFieldValue))
                {
                    // Only the first LuceneIndexed attribute's Analyzed flag chooses between the
                    // two flag sets.
                    var lucFieldFlags = item_lucIndexed.Attributes.First().Analyzed ? LuceneFieldFlags.AnalyzeIndexAndStore : LuceneFieldFlags.IndexAndStore;
                    // Numeric prefix-coded values are kept as they are, because lowercasing would
                    // change their encoding; strings are lowercased, so equal-queries must pass
                    // lowercase values.
                    document.SetValue(lucFieldFlags, item_lucIndexed.Name, isBinary ? lucFieldValue : lucFieldValue.ToLowerInvariant());
                }
                else
                {
                    // A null or blank value removes the field, so clearing a property on update
                    // leaves no stale indexed value behind.
                    document.RemoveField(item_lucIndexed.Name);
                }
            }

            foreach (var item_lucSynonym in DependencyService.Get<IReflection>().GetAttributedPropertyValues<LuceneSynonym>(item))
            {
                bool isPropIdBinary;

                var propertyValue = ResolveLuceneStringValue(item_lucSynonym.Type, item_lucSynonym.Value, out isPropIdBinary);

                // An attribute without PropertyValue always applies; one with PropertyValue
                // applies only when it equals the resolved string, which for numeric properties is
                // the prefix-coded form. Each match adds one synonyms value; e.g. ("Alpha","Beta")
                // gives "alpha|beta".
                foreach (var lucSynonym in item_lucSynonym.Attributes.Where(pI => pI.PropertyValue == null || string.Equals(pI.PropertyValue, propertyValue)))
                {
                    document.SetValue(LuceneFieldFlags.IndexAndStore, C_fieldIdSynonyms, string.Join("|", lucSynonym.Synonyms.Select(s => s.ToLowerInvariant())));
                }
            }

            // Passing false lets a caller batch several writes and commit once.
            if (autoCommit)
            {
                indexWriter.Commit();
            }
        }


        /// <summary>
        /// Looks up by typeof(T).Name, so T must have the same runtime type name that
        /// InsertOrReplace used. No hit gives null and one hit gives its JSON; several hits log an
        /// error and still return the first.
        /// </summary>
        internal static T Get<T>(ILuceneIndexReader reader, string uniqueIdentifier) where T : class, new()
        {
            QueryClause queryClause = new QueryCompareClause(C_fieldIdUniqueIdentifier, QueryCompareOperator.Equal, CreatePrimaryKey(typeof(T).Name, uniqueIdentifier));
            var readerDocuments = reader.QueryDocuments(queryClause, new QueryParameters());

            switch (readerDocuments.Count)
            {
                case 0:
                    {
                        return default(T);
                    }
                case 1:
                    {
                        return JsonConvert.DeserializeObject<T>(readerDocuments[0].GetValue(C_fieldIdJson));
                    }
                default:
                    {
                        Logging.Instance.Log($"Multiple docments found in Lucene index with type name '{typeof(T).Name}' and unique identifier '{uniqueIdentifier}'.", NLog.LogLevel.Error);
                        return JsonConvert.DeserializeObject<T>(readerDocuments[0].GetValue(C_fieldIdJson));
                    }
            }            
        }


        internal static void Delete(ILuceneIndexWriter indexWriter, Type type, string uniqueIdentifier, bool autoCommit = true)
        {
            Delete(indexWriter, type.Name, uniqueIdentifier, autoCommit);
        }


        /// <summary>
        /// Builds the same type-qualified term as InsertOrReplace, so only the document of that
        /// type and id is removed.
        /// </summary>
        internal static void Delete(ILuceneIndexWriter indexWriter, string itemTypeName, string uniqueIdentifier, bool autoCommit = true)
        {
            indexWriter.DeleteDocument(CreateTerm(itemTypeName, uniqueIdentifier));

            if (autoCommit)
            {
                indexWriter.Commit();
            }
        }


        /// <summary>
        /// Adds a type-name comparison to the group next to the caller's clause. Select defers
        /// deserialization until enumeration, and the shown callers enumerate inside their using
        /// block.
        /// </summary>
        internal static IEnumerable<T> Get<T>(ILuceneIndexReader reader, QueryClause clause, QueryParameters parameters = null)
        {
            if (parameters == null)
            {
                parameters = new QueryParameters();
            }

            QueryGroupClause qgClause = new QueryGroupClause();
            qgClause.Clauses.Add(clause);
            qgClause.Clauses.Add(new QueryCompareClause(C_fieldIdType, QueryCompareOperator.Equal, typeof(T).Name));

            return reader.QueryDocuments(qgClause, parameters).Select(d => JsonConvert.DeserializeObject<T>(d.GetValue(C_fieldIdJson)));
        }


        /// <summary>
        /// Like Get with a clause, but here the clause is optional; with null, the group holds only
        /// the type-name comparison.
        /// </summary>
        internal static IEnumerable<T> GetAll<T>(ILuceneIndexReader reader, QueryClause clause = null, QueryParameters parameters = null)
        {
            if (parameters == null)
            {
                parameters = new QueryParameters();
            }

            QueryGroupClause qgClause = new QueryGroupClause();
            if (clause != null)
            {
                qgClause.Clauses.Add(clause);
            }
            qgClause.Clauses.Add(new QueryCompareClause(C_fieldIdType, QueryCompareOperator.Equal, typeof(T).Name));

            return reader.QueryDocuments(qgClause, parameters).Select(d => JsonConvert.DeserializeObject<T>(d.GetValue(C_fieldIdJson)));
        }


        private static string ResolvePrimaryKey(Object item)
        {
            return DependencyService.Get<IReflection>().GetAttributedPropertyValues<LuceneUniqueIdentifier>(item).First().Value.ToString();
        }


        /// <summary>
        /// Returns the Lucene-field string value.
        /// Sets binary flag by reference. Binary field values must be indexed and stored using "LuceneFieldFlags.IndexAndStore" which causes range queries
        /// to include all values. Equal-queries however do not seem to work with binary values. In fact, only the first character of the field value is
        /// considered while executing the search. So, it does not matter if the value is "12345" or "1", both values will match the equal-criteria "1".
        /// With non-binary values, it seems like the characters are tokenized, resulting in a pretty fast performance for equals queries. 
        /// However, non-binary values only work well with string types and cannot be properly sorted when it comes to numbers.
        /// </summary>
        private static string ResolveLuceneStringValue(Type type, object value, out bool isBinary)
        {
            // A null Nullable<> yields null with isBinary true, which makes InsertOrReplace remove
            // the field; otherwise the value is unwrapped to its underlying type.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                if (value == null)
                {
                    isBinary = true; //Returning null, want constant index cardinality.
                    return null;
                }

                type = type.GetGenericArguments()[0];
                value = Convert.ChangeType(value, type);
            }

            // A null plain string also yields null; any type other than string, float, double, int
            // or long, such as bool or an enum, reaches the exception below.
            if (type == typeof(string))
            {
                isBinary = false;
                return value as string;
            }
            else
            {
                isBinary = true;

                if (type == typeof(float))
                {
                    return NumericUtils.FloatToPrefixCoded((float)value);
                }
                if (type == typeof(double))
                {
                    return NumericUtils.DoubleToPrefixCoded((double)value);
                }
                if (type == typeof(Int32))
                {
                    return NumericUtils.IntToPrefixCoded((int)value);
                }
                if (type == typeof(Int64))
                {
                    return NumericUtils.LongToPrefixCoded((long)value);
                }
            }

            throw new InvalidOperationException($"Type '{type.Name}' is unexpected for Lucene value conversion.");
        }


        private static LuceneTerm CreateTerm(string itemTypeName, string uniqueIdentifier)
        {
            return new LuceneTerm(C_fieldIdUniqueIdentifier, CreatePrimaryKey(itemTypeName, uniqueIdentifier));
        }


        /// <summary>
        /// E.g. type UserData and id "42" give "UserData|42".
        /// </summary>
        private static string CreatePrimaryKey(string itemTypeName, string uniqueIdentifier)
        {
            return itemTypeName + "|" + uniqueIdentifier;
        }
    }
}
