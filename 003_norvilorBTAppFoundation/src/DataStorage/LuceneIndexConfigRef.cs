/*
 * Tags a class with the index id that LuceneDataManager.ResolveIndex uses to pick the index
 * storing that type.
 */
using System;

namespace norvilor.BTApp.Foundation.DataStorage
{
    [AttributeUsage(AttributeTargets.Class)]
    public class LuceneIndexConfigRef : Attribute
    {
        public LuceneIndexConfigId LuceneIndexConfigId { get; private set; }


        public LuceneIndexConfigRef(LuceneIndexConfigId luceneIndexConfigId)
        {
            this.LuceneIndexConfigId = luceneIndexConfigId;
        }
    }
}
