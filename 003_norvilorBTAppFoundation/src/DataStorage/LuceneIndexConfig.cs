/*
 * The static constructor registers the fixed index configurations Default and UserDataIndex, both
 * language-independent, and LuceneDataManager opens one index per entry in Configs.
 */
using System.Collections.Generic;


namespace norvilor.BTApp.Foundation.DataStorage
{
    public class LuceneIndexConfig
    {
        static LuceneIndexConfig()
        {
            AddConfig(LuceneIndexConfigId.Default, false);
            AddConfig(LuceneIndexConfigId.UserDataIndex, false);
        }

        private static void AddConfig(LuceneIndexConfigId id, bool dependsOnLanguage)
        {
            // AddConfig runs from the static constructor before Configs is assigned, so the first
            // call creates the dictionary; adding an id twice throws.
            if (Configs == null)
            {
                Configs = new Dictionary<LuceneIndexConfigId, LuceneIndexConfig>();
            }
            Configs.Add(id, new LuceneIndexConfig()
            {
                Id = id,
                DependsOnLanguage = dependsOnLanguage
            });
        }

        internal static Dictionary<LuceneIndexConfigId, LuceneIndexConfig> Configs { get; private set; }

        private LuceneIndexConfig() { }

        internal LuceneIndexConfigId Id { get; private set; }
        internal bool DependsOnLanguage { get; private set; }
    }
}
