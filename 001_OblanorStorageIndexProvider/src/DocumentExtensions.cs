/*
 * Reads text values from a Lucene document by field name and skips every field that carries a
 * binary value. Names are matched with string.Equals, which is ordinal and case-sensitive.
 */
using Lucene.Net.Documents;
using Lucene.Net.Index;
using System;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Provider
{
    internal static class DocumentExtensions
    {
        /// <summary>
        /// Returns the value of the first matching text field, or null when the document has none.
        /// </summary>
        internal static string GetStringValue(this Document document, string fieldName)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }
            foreach (IIndexableField field in document.Fields)
            {
                if (field.Name.Equals(fieldName) && field.GetBinaryValue() == null)
                {
                    return field.GetStringValue();
                }
            }
            return null;
        }

        /// <summary>
        /// Because this is an iterator method, the ArgumentNullException is thrown only when
        /// enumeration starts, not when the method is called.
        /// </summary>
        internal static IEnumerable<string> GetStringValues(this Document document, string fieldName)
        {
            if (fieldName == null)
            {
                throw new ArgumentNullException("fieldName");
            }
            foreach (IIndexableField field in document.Fields)
            {
                if (field.Name.Equals(fieldName) && field.GetBinaryValue() == null)
                {
                    yield return field.GetStringValue();
                }
            }
        }

        internal static IEnumerable<string> GetFieldNames(this Document document)
        {
            // The set makes each name come out once, in first-seen order; a name used by both a
            // binary and a text field still appears through the text one.
            HashSet<string> names = new HashSet<string>();
            foreach (IIndexableField field in document.Fields)
            {
                if (field.GetBinaryValue() == null && !names.Contains(field.Name))
                {
                    names.Add(field.Name);
                    yield return field.Name;
                }
            }
        }
    }
}
