namespace Oblanor.Storage.Index.Provider
{
    using Lucene.Net.Index;
    using Lucene.Net.Util;

    /// <summary>
    /// Term enumerator that skips terms with no occurrences in the filtered documents and reports
    /// the filtered frequency.
    /// </summary>
    internal class SuggestionDocumentFilterTermEnum : FilteredTermsEnum
    {
        private readonly SuggestionDocumentFilter documents;
        private readonly string field;

        private int docFreq;

        /// <summary>
        /// The terms enum holds the terms of the field and is read from its current position on.
        /// </summary>
        public SuggestionDocumentFilterTermEnum(SuggestionDocumentFilter documents, string field, TermsEnum termEnum) : base(termEnum, false)
        {
            this.documents = documents;
            this.field = field;
        }

        #region Methods (2)

        public override int DocFreq
        {
            get
            {
                return this.docFreq;
            }
        }

        protected override AcceptStatus Accept(BytesRef term)
        {
            // Keeps advancing past terms with a filtered frequency of 0; the enumeration ends
            // when the terms run out.
            this.docFreq = this.documents.DocFreq(new Term(this.field, term));
            return this.docFreq == 0 ? AcceptStatus.NO : AcceptStatus.YES;
        }

        #endregion Methods
    }
}
