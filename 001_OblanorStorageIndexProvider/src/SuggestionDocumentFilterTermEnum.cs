namespace Oblanor.Storage.Index.Provider
{
    using Lucene.Net.Index;

    /// <summary>
    /// Term enumerator that skips terms with no occurrences in the filtered documents and reports
    /// the filtered frequency.
    /// </summary>
    internal class SuggestionDocumentFilterTermEnum : TermEnum
    {
        private readonly SuggestionDocumentFilter documents;
        private readonly TermEnum termEnum;

        private int docFreq;

        public SuggestionDocumentFilterTermEnum(SuggestionDocumentFilter documents, TermEnum termEnum)
        {
            this.documents = documents;
            this.termEnum = termEnum;

            // The frequency of the starting term is computed up front, as there may already be a
            // current term before Next is called.
            this.docFreq = termEnum.Term == null ? 0 : documents.DocFreq(termEnum.Term);
        }

        public override Term Term
        {
            get
            {
                return this.termEnum.Term;
            }
        }

        #region Methods (3)

        public override int DocFreq()
        {
            return this.docFreq;
        }

        public override bool Next()
        {
            this.docFreq = 0;
            bool next = false;
            // Keeps advancing past terms with a filtered frequency of 0; returns false when the
            // terms run out.
            while (this.docFreq == 0 && (next = this.termEnum.Next()))
            {
                this.docFreq = this.documents.DocFreq(this.termEnum.Term);
            }
            return next;
        }

        protected override void Dispose(bool disposing)
        {
            if (this.termEnum != null)
            {
                this.termEnum.Dispose();
            }
        }

        #endregion Methods
    }
}
