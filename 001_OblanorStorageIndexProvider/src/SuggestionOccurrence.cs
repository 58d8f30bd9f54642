namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// A suggested term with its count and similarity to the input.
    /// </summary>
    internal sealed class SuggestionOccurrence
    {
        #region Constructors (1)

        public SuggestionOccurrence(string term, int count, float similarity)
        {
            this.Term = term;
            this.Count = count;
            this.Similarity = similarity;
        }

        #endregion Constructors

        #region Properties (4)

        public int Count
        {
            get; private set;
        }

        public float Similarity
        {
            get; private set;
        }

        public float Ranking
        {
            get
            {
                // Example: count 4 with similarity 0.5 ranks 2.
                return this.Count * this.Similarity;
            }
        }

        public string Term
        {
            get; private set;
        }

        #endregion Properties
    }
}
