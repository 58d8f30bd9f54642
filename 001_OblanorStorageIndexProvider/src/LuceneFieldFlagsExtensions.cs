/*
 * Splits a LuceneFieldFlags value into the three Lucene field settings by bit position.
 */
using Lucene.Net.Documents;
using Oblanor.Storage.Index.Api;

namespace Oblanor.Storage.Index.Provider
{
    internal static class LuceneFieldFlagsExtensions
    {
        public static Field.Store GetStore(this LuceneFieldFlags flags)
        {
            // Bit 0 alone becomes the Store value.
            return (Field.Store)((int)flags & 1);
        }

        public static Field.Index GetIndex(this LuceneFieldFlags flags)
        {
            // The bits under the Index mask, shifted down one place, become the Index value;
            // GetTermVector does the same with four places.
            return (Field.Index)((int)(flags & LuceneFieldFlags.Index) >> 1);
        }

        public static Field.TermVector GetTermVector(this LuceneFieldFlags flags)
        {
            return (Field.TermVector)((int)(flags & LuceneFieldFlags.TermVector) >> 4);
        }
    }
}
