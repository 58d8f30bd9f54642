using System.Collections.Generic;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;

namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// Per-document bit storage addressed by document number and bit index.
    /// </summary>
    interface IDocumentBitSet
    {
        int MaxDocs { get; }

        int MaxBits { get; }

        /// <summary>
        /// Sets bits for the document.
        /// </summary>
        void SetBits(int docNr, int bits);

        /// <summary>
        /// Returns the bits for the document.
        /// </summary>
        /// <param name="docNr">The document nr.</param>
        /// <returns>The bits.</returns>
        int GetBits(int docNr);

        /// <summary>
        /// Sets the bit for the document to the specified value.
        /// </summary>
        void SetBit(int docNr, int bit);

        /// <summary>
        /// Returns the bit for the document.
        /// </summary>
        bool GetBit(int docNr, int bit);
    }

    /// <summary>
    /// Document numbers handed in must lie between zero and MaxDocs.
    /// </summary>
    interface IDocumentProvider
    {
        /// <summary>
        /// Returns the Lucene document with the specified ID.
        /// </summary>
        /// <param name="id">The document ID (0 &lt;= id &lt; MaxDocs).</param>
        /// <returns>The <see cref="T:Document"/>.</returns>
        Document GetDocument(int id);
    }

    /// <summary>
    /// Lookup and Counts describe the values of one field; iterators select documents equal or not
    /// equal to a value, or inside or outside a value list.
    /// </summary>
    interface IFieldIndex
    {
        string[] Lookup { get; }

        int[] Counts { get; }

        int[] CountValues(IndexReader reader, int[] documents);

        DocIdSetIterator CreateDocIdSetIterator(IndexReader reader, bool equals, string value);

        DocIdSetIterator CreateDocIdSetIterator(IndexReader reader, bool isIn, IList<string> values);
    }
}
