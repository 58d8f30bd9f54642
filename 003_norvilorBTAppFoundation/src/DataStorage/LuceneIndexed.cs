/*
 * Marks a property to get its own index field in InsertOrReplace; Analyzed selects analyzed
 * indexing.
 */
using System;

namespace norvilor.BTApp.Foundation.DataStorage
{
    [AttributeUsage(AttributeTargets.Property)]
    public class LuceneIndexed : Attribute
    {
        public bool Analyzed { get; private set; }

        public LuceneIndexed(bool analyzed = false)
        {
            this.Analyzed = analyzed;
        }
    }
}
