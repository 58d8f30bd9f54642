/*
 * Keeps a small set of flags per document number, one array element per document, in three widths:
 * byte, short and int. The field index picks the width from its term count, sets bit k when a
 * document holds term k, and later reads the whole element back with GetBits to test it against a
 * mask. SetBit adds one flag with a bitwise OR, while SetBits overwrites every flag of a document.
 * Document numbers must lie in 0 to maxDocs - 1, or the array access throws
 * IndexOutOfRangeException.
 */
using System;

namespace Oblanor.Storage.Index.Provider
{
    internal sealed class DocumentBitSetByte : IDocumentBitSet
    {
        private readonly int maxDocs;
        private readonly byte[] bits;

        public DocumentBitSetByte(int maxDocs)
        {
            this.maxDocs = maxDocs;
            // All flags start cleared, which the field index reads as a document with no value.
            this.bits = new byte[maxDocs];
        }

        public int MaxDocs => this.maxDocs;

        public int MaxBits => 7;

        public bool GetBit(int docNr, int bit)
        {
            return (this.bits[docNr] & (1 << bit)) != 0;
        }

        public int GetBits(int docNr)
        {
            return this.bits[docNr];
        }

        public void SetBit(int docNr, int bit)
        {
            // The int result of 1 << bit is narrowed to a byte; example: bit 3 gives 8, so an
            // element holding 1 becomes 9.
            this.bits[docNr] |= (byte)(1 << bit);
        }

        public void SetBits(int docNr, int bits)
        {
            this.bits[docNr] = (byte)bits;
        }
    }

    internal sealed class DocumentBitSetInt : IDocumentBitSet
    {
        private readonly int maxDocs;
        private readonly int[] bits;

        public DocumentBitSetInt(int maxDocs)
        {
            this.maxDocs = maxDocs;
            this.bits = new int[maxDocs];
        }

        public int MaxDocs => this.maxDocs;

        public int MaxBits => 31;

        public bool GetBit(int docNr, int bit)
        {
            return (this.bits[docNr] & (1 << bit)) != 0;
        }

        public int GetBits(int docNr)
        {
            return this.bits[docNr];
        }

        public void SetBit(int docNr, int bit)
        {
            this.bits[docNr] |= (1 << bit);
        }

        public void SetBits(int docNr, int bits)
        {
            this.bits[docNr] = bits;
        }
    }

    internal sealed class DocumentBitSetShort : IDocumentBitSet
    {
        private readonly int maxDocs;
        private readonly short[] bits;

        public DocumentBitSetShort(int maxDocs)
        {
            this.maxDocs = maxDocs;
            this.bits = new short[maxDocs];
        }

        public int MaxDocs => this.maxDocs;

        public int MaxBits => 15;

        public bool GetBit(int docNr, int bit)
        {
            return (this.bits[docNr] & (1 << bit)) != 0;
        }

        public int GetBits(int docNr)
        {
            // The short is widened with sign extension, so an element with bit 15 set reads back
            // as a negative int.
            return this.bits[docNr];
        }

        public void SetBit(int docNr, int bit)
        {
            this.bits[docNr] |= (short)(1 << bit);
        }

        public void SetBits(int docNr, int bits)
        {
            this.bits[docNr] = (short)bits;
        }
    }
}
