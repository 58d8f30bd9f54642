/*
 * Indexes a field with fewer than 32 terms as one flag word per document, where bit k set means
 * the document holds the term in lookup slot k + 1. CreateFieldIndex walks the terms once to fill
 * the flags and per-term counts, and CountValues tallies values over a list of documents. The two
 * CreateDocIdSetIterator overloads turn one value or a list of values into a mask that
 * BitsDocIdSetIterator tests against each live document in turn. A document may hold several terms
 * and so several bits.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class LuceneFieldIndex_BitSet : LuceneFieldIndex, IFieldIndex
    {
        /// <summary>
        /// With fewer than 32 terms, term bits reach at most bit 30, so no document carries this
        /// bit, and a mask made of it alone matches no document by value.
        /// </summary>
        private const int HIGH_BIT = Int32.MinValue;

        private readonly IDocumentBitSet bitSet;

        private LuceneFieldIndex_BitSet(IDocumentBitSet bitSet, string[] lookup, int[] counts) : base(lookup, counts)
        {
            this.bitSet = bitSet;
        }

        private static IDocumentBitSet CreateBitSet(int maxDocs, int termCount)
        {
            // Width follows the term count: 0 to 7 terms use bytes, up to 15 use shorts, up to 31
            // use ints.
            if (termCount < 8)
            {
                return new DocumentBitSetByte(maxDocs);
            }
            if (termCount < 16)
            {
                return new DocumentBitSetShort(maxDocs);
            }
            if (termCount < 32)
            {
                return new DocumentBitSetInt(maxDocs);
            }
            throw new System.ArgumentException("IDocumentBitSet must not contain >= 32 bits");
        }

        public static IFieldIndex CreateFieldIndex(IndexReader reader, string fieldName, int termCount)
        {
            // The size termCount + 1 leaves slot 0 for documents without a value.
            string[] lookup = new string[termCount + 1];
            int[] counts = new int[termCount + 1];
            // MaxDoc includes deleted documents, so every document number has an element.
            IDocumentBitSet bitSet = CreateBitSet(reader.MaxDoc, termCount);

            IBits liveDocs = MultiFields.GetLiveDocs(reader);
            DocsEnum termDocs = null;
            int index = 0;

            TermsEnum termEnum = LuceneFieldIndex.GetTermsEnum(reader, fieldName);
            while (termEnum.MoveNext())
            {
                // Term k in enumeration order goes to slot k + 1 and bit k.
                lookup[index + 1] = termEnum.Term.Utf8ToString();

                // Postings are read with the live documents as accepted ones. Deleted documents
                // are left out of both bits and counts.
                termDocs = termEnum.Docs(liveDocs, termDocs, DocsFlags.NONE);
                int docNr;

                while ((docNr = termDocs.NextDoc()) != DocIdSetIterator.NO_MORE_DOCS)
                {
                    // Example: a document holding terms 0 and 2 ends with bits 101, value 5, and
                    // adds to counts slots 1 and 3.
                    bitSet.SetBit(docNr, index);
                    counts[index + 1]++;
                }

                index++;
            }
            return new LuceneFieldIndex_BitSet(bitSet, lookup, counts);
        }

        public int[] CountValues(IndexReader reader, int[] documents)
        {
            string[] lookup = this.Lookup;
            IDocumentBitSet bitSet = this.bitSet;

            // Slot 0 counts documents with no value and slot k + 1 those with bit k set; a
            // document with several values adds to several slots.
            int[] counts = new int[lookup.Length]; // <IFieldValue, int>
            IBits liveDocs = MultiFields.GetLiveDocs(reader);
            
            for (int i = documents.Length - 1; i >= 0; i--)
            {
                int doc = documents[i];
                // Deleted documents are skipped; a null liveDocs means the index has no deletions.
                if (liveDocs == null || liveDocs.Get(doc))
                {
                    int bits = bitSet.GetBits(doc);
                    if (bits == 0)
                    {
                        counts[0]++;
                        continue;
                    }

                    // Shifts the flags down one place per step, so bit k is tested at slot k + 1.
                    // Example: bits 6 skips slot 1 and counts slots 2 and 3. The loop ends once no
                    // set bit remains, which requires the flags to be nonnegative.
                    for (int index = 1; bits > 0; index++)
                    {
                        if ((bits & 1) != 0)
                        {
                            counts[index]++;
                        }
                        bits >>= 1;
                    }
                }
            }
            return counts;
        }

        public DocIdSetIterator CreateDocIdSetIterator(IndexReader reader, bool equals, string value)
        {
            // Null gives slot 0 and so mask 0, which tests for no value; a value missing from
            // lookup gives HIGH_BIT alone.
            int index = this.BinarySearchLookup(value);
            int mask = 0;
            if (index > 0)
            {
                mask |= 1 << (index - 1);
            }
            else if (index < 0)
            {
                mask |= HIGH_BIT;
            }

            return new BitsDocIdSetIterator(reader, this.bitSet, equals, mask);
        }

        /// <summary>
        /// Known values add their bits, and an unknown value sets only HIGH_BIT. A list that is
        /// empty or holds only nulls leaves the mask at 0, which selects documents with no value
        /// (isIn true) or with any value (isIn false). A null beside other values adds documents
        /// with no value to those the mask selects.
        /// </summary>
        public DocIdSetIterator CreateDocIdSetIterator(IndexReader reader, bool isIn, IList<string> values)
        {
            int mask = 0;
            bool noValue = false;
            // Example with lookup null, a, b, c and values b and null: mask becomes 2 and noValue
            // true, so isIn true selects documents holding b or holding no value.
            for (int i = 0; i < values.Count; i++)
            {
                int index = this.BinarySearchLookup(values[i]);
                if (index > 0)
                {
                    mask |= 1 << (index - 1);
                }
                else if (index < 0)
                {
                    mask |= HIGH_BIT;
                }
                else
                {
                    noValue = true;
                }
            }
            return new BitsDocIdSetIterator(reader, this.bitSet, isIn, mask, noValue);
        }

        /// <summary>
        /// Walks document numbers upward from the target and returns the first live one whose flags
        /// pass the mask test. Each call is therefore a linear scan, and the cost reported to
        /// Lucene is the document count.
        /// </summary>
        private class BitsDocIdSetIterator : DocIdSetIterator
        {
            private readonly IBits liveDocs;
            private readonly IDocumentBitSet bitSet;
            private readonly int maxDoc;

            private readonly bool equals;
            private readonly int mask;
            private readonly bool noValue;
            /// <summary>
            /// -1 is the unpositioned state Lucene expects before the first NextDoc.
            /// </summary>
            private int current = -1;

            public BitsDocIdSetIterator(IndexReader reader, IDocumentBitSet bitSet, bool equals, int mask, bool noValue = false)
            {
                this.liveDocs = MultiFields.GetLiveDocs(reader);
                this.bitSet = bitSet;
                this.maxDoc = bitSet.MaxDocs;
                this.equals = equals;
                this.mask = mask;
                this.noValue = noValue;
            }

            public override int Advance(int target)
            {
                // Advance may return target itself when that document matches.
                this.current = NextDoc(target);
                return this.current;
            }

            public override int DocID => this.current;

            public override long GetCost()
            {
                return this.maxDoc;
            }

            public override int NextDoc()
            {
                // After exhaustion, current is NO_MORE_DOCS (int.MaxValue), and in unchecked
                // arithmetic current + 1 wraps to a negative number, which the target >= 0 test
                // turns back into NO_MORE_DOCS.
                this.current = NextDoc(this.current + 1);
                return this.current;
            }

            private int NextDoc(int target)
            {
                for (; target >= 0 && target < this.maxDoc; target++)
                {
                    if (this.liveDocs == null || this.liveDocs.Get(target))
                    {
                        int bits = bitSet.GetBits(target);

                        // A zero mask tests "has no value"; otherwise any shared bit counts as a
                        // match, and so does no value at all when noValue is set. Equals false
                        // inverts the result.
                        if (this.mask == 0)
                        {
                            if ((bits == 0) == this.equals)
                            {
                                return target;
                            }
                        }
                        else
                        {
                            // Example: mask 6 matches bits 4, does not match bits 1, and matches
                            // bits 0 only when noValue is set; equals false returns the opposite.
                            if ((((bits & this.mask) > 0) || (this.noValue && bits == 0)) == this.equals)
                            {
                                return target;
                            }
                        }
                    }
                }
                return DocIdSetIterator.NO_MORE_DOCS;
            }
        }
    }
}
