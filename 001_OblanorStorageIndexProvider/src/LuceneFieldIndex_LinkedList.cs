/*
 * Indexes a field with many terms by storing, for each document, the lookup slot of one term it
 * holds, while the document's other terms sit in a chain of overflow cells placed after MaxDoc.
 * CreateFieldIndex fills order, next, lookup and counts in one walk of the terms. CountValues
 * follows each document's chain to tally values, and the CreateDocIdSetIterator overloads wrap a
 * test on slots in FunctionDocIdSetIterator, which checks the chain of each live document in turn.
 * next stays null while no document holds more than one term.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Oblanor.Storage.Index.Provider 
{
    internal sealed class LuceneFieldIndex_LinkedList : LuceneFieldIndex, IFieldIndex
    {
        /// <summary>
        /// order[doc] is the slot of the document's last enumerated term, with 0 meaning no value;
        /// positions from MaxDoc on are overflow cells that hold earlier terms.
        /// </summary>
        private readonly int[] order;
        /// <summary>
        /// next[doc] or next[cell] points to the next overflow cell, and 0 ends the chain; cells
        /// start at MaxDoc, so 0 is never a cell when MaxDoc is positive.
        /// </summary>
        private readonly int[] next; // may be null
        private readonly int maxDocs;

        private LuceneFieldIndex_LinkedList(int[] order, int[] next, int maxDocs, string[] lookup, int[] counts) : base(lookup, counts)
        {
            this.order = order;
            this.next = next;
            this.maxDocs = maxDocs;
        }

        public static IFieldIndex CreateFieldIndex(IndexReader reader, string fieldName)
        {
            int[] order = new int[reader.MaxDoc]; // [docNr] = index
            int[] next = null; // [docNr] = nextDocNr, may be null

            // Grows by doubling while terms arrive and is trimmed to the used length at the end.
            string[] lookup = new string[64]; // initial size <IFieldValue>
            int[] counts = new int[64]; // <IFieldValue, int>

            // Slot 0 is kept for no value, so terms start at slot 1.
            int index = 1;
            int arrayIndex = 0;

            IBits liveDocs = MultiFields.GetLiveDocs(reader);
            DocsEnum termDocs = null;
            TermsEnum termEnum = LuceneFieldIndex.GetTermsEnum(reader, fieldName);
            while (termEnum.MoveNext())
            {
                if (index >= lookup.Length)
                {
                    Array.Resize<string>(ref lookup, lookup.Length * 2);
                    Array.Resize<int>(ref counts, counts.Length * 2);
                }
                lookup[index] = termEnum.Term.Utf8ToString();

                // Deleted documents are not accepted, so they get no value.
                termDocs = termEnum.Docs(liveDocs, termDocs, DocsFlags.NONE);
                int docNr;

                while ((docNr = termDocs.NextDoc()) != DocIdSetIterator.NO_MORE_DOCS)
                {
                    counts[index]++;

                    // A nonzero order means an earlier term already gave this document a value.
                    if (order[docNr] != 0)
                    {
                        // document has already a value
                        if (next == null)
                        {
                            // The first repeated document turns overflow on: cells start at the
                            // old order length, MaxDoc, and both arrays grow to 2 × MaxDoc.
                            arrayIndex = order.Length;
                            next = new int[reader.MaxDoc * 2];
                            Array.Resize<int>(ref order, next.Length);
                        }
                        if (arrayIndex == order.Length)
                        {
                            // Array full
                            int size = order.Length + reader.MaxDoc;
                            // A full overflow area grows by another MaxDoc cells.
                            Array.Resize<int>(ref order, size);
                            Array.Resize<int>(ref next, size);
                        }
                        // The earlier slot and the rest of the chain move into a new cell at the
                        // head of the chain, and the document's own entry then takes the new term.
                        // Example with MaxDoc 10: document 3 with slots 1 then 2 ends with
                        // order[3] = 2, next[3] = 10, order[10] = 1 and next[10] = 0.
                        order[arrayIndex] = order[docNr];
                        next[arrayIndex] = next[docNr];
                        next[docNr] = arrayIndex;
                        arrayIndex++;
                    }

                    order[docNr] = index;
                }
                
                index++;
            }

            // After the loop, index equals the term count plus one, which is exactly the length
            // needed.
            if (index < lookup.Length)
            {
                Array.Resize<string>(ref lookup, index);
                Array.Resize<int>(ref counts, index);
            }

            return new LuceneFieldIndex_LinkedList(order, next, reader.MaxDoc, lookup, counts);
        }

        public int[] CountValues(IndexReader reader, int[] documents)
        {
            string[] lookup = this.Lookup;
            int[] order = this.order;
            int[] next = this.next;

            int[] counts = new int[lookup.Length]; // <IFieldValue, int>
            
            // Slot 0 counts documents without a value, and a document with k values adds k counts.
            for (int i = 0, l = documents.Length; i < l; i++)
            {
                int docNr = documents[i];
                int index = order[docNr];

                counts[index]++;
                if (next != null)
                {
                    docNr = next[docNr];
                    // The walk follows overflow cells until next gives 0.
                    while (docNr > 0)
                    {
                        index = order[docNr];
                        counts[index]++;
                        docNr = next[docNr];
                    }
                }
            }
            return counts;
        }

        public DocIdSetIterator CreateDocIdSetIterator(IndexReader reader, bool equals, string value)
        {
            int index = this.BinarySearchLookup(value);
            // Null looks up as slot 0, so equals true then matches documents without a value. An
            // absent value has a negative slot that no entry holds, so equals true matches nothing
            // and equals false matches every live document.
            Func<int, bool> func = (int idx) => equals == (idx == index);
            // forAll is !equals: a positive test needs one of the document's values to match, and
            // a negative test needs every value to pass.
            return new FunctionDocIdSetIterator(reader, this.order, this.next, this.maxDocs, !equals, func);
        }

        public DocIdSetIterator CreateDocIdSetIterator(IndexReader reader, bool isIn, IList<string> values)
        {
            // One bit per lookup slot marks the wanted values; bit 0 marks documents with no value
            // when the list holds null, and absent values set nothing.
            BitArray indexes = new BitArray(this.Lookup.Length);
            foreach (string value in values)
            {
                int index = this.BinarySearchLookup(value);
                if (index >= 0)
                {
                    indexes.Set(index, true);
                }
            }

            // Example with b at slot 2 and values b and x, where x is absent: isIn true matches
            // documents holding b, and isIn false those holding no b. An empty list matches
            // nothing for isIn true and every live document for isIn false.
            Func<int, bool> func = (int idx) => isIn == indexes.Get(idx);
            return new FunctionDocIdSetIterator(reader, this.order, this.next, this.maxDocs, !isIn, func);
        }

        private class FunctionDocIdSetIterator : DocIdSetIterator
        {
            private readonly IBits liveDocs;
            private readonly int[] order;
            private readonly int[] next;
            private readonly int maxDoc;

            /// <summary>
            /// When true, every slot of a document must pass; when false, one passing slot is
            /// enough.
            /// </summary>
            private readonly bool forAll;
            private readonly Func<int, bool> func;
            private int current = -1;

            public FunctionDocIdSetIterator(IndexReader reader, int[] order, int[] next, int maxDoc, bool forAll, Func<int, bool> func)
            {
                this.liveDocs = MultiFields.GetLiveDocs(reader);
                this.order = order;
                this.next = next;
                this.maxDoc = maxDoc;

                this.forAll = forAll;
                this.func = func;
            }

            public override int Advance(int target)
            {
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
                this.current = NextDoc(this.current + 1);
                return this.current;
            }

            private int NextDoc(int target)
            {
                // The target >= 0 test also ends calls made after exhaustion, because current + 1
                // wraps negative from NO_MORE_DOCS in unchecked arithmetic.
                for (; target >= 0 && target < this.maxDoc; target++)
                {
                    if (this.liveDocs == null || this.liveDocs.Get(target))
                    {
                        int index = order[target];
                        bool success = this.func(index);

                        if (this.next != null)
                        {
                            int nr = this.next[target];
                            // The chain walk stops as soon as success differs from forAll: at the
                            // first pass when one slot is enough, and at the first failure when
                            // every slot must pass.
                            while (nr > 0 && forAll == success)
                            {
                                index = order[nr];
                                success = this.func(index);
                                nr = next[nr];
                            }
                        }

                        if (success)
                        {
                            return target;
                        }
                    }
                }
                return DocIdSetIterator.NO_MORE_DOCS;
            }
        }
    }
}
