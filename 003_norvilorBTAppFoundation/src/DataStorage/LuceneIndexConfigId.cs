/*
 * Identifies which Lucene index configuration to use: default or user data.
 */
namespace norvilor.BTApp.Foundation.DataStorage
{
    public enum LuceneIndexConfigId
    {
        Default,
        UserDataIndex
    }
}
