using Lucene.Net.Documents;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// Loads only the listed fields when a document is read. Every other field is skipped.
    /// Name matching is exact and case-sensitive, because the set uses the default string
    /// comparer.
    /// </summary>
    internal class LuceneFieldSelector : HashSet<string>
    {
        public LuceneFieldSelector(IEnumerable<string> fieldNames) : base(fieldNames)
        {
        }
    }
}
