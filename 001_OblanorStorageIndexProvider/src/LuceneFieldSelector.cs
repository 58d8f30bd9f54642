using Lucene.Net.Documents;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// Loads only the listed fields when a document is read. Every other field is skipped.
    /// </summary>
    internal class LuceneFieldSelector : FieldSelector
    {
        private readonly HashSet<string> fieldSet;

        public LuceneFieldSelector(IEnumerable<string> fieldNames) : base()
        {
            this.fieldSet = new HashSet<string>(fieldNames);
        }

        /// <summary>
        /// Name matching is exact and case-sensitive, because the set uses the default string
        /// comparer.
        /// </summary>
        public FieldSelectorResult Accept(string fieldName)
        {
            if (this.fieldSet.Contains(fieldName))
            {
                return FieldSelectorResult.LOAD;
            }
            return FieldSelectorResult.NO_LOAD;
        }
    }
}
