namespace Oblanor.Storage.Index.Provider
{
    /// <summary>
    /// A suggested term with its count and difference from the input.
    /// </summary>
    internal sealed class SuggestionOccurrence
    {
        #region Constructors (1)

        public SuggestionOccurrence(string term, int count, float difference)
        {
            this.Term = term;
            this.Count = count;
            this.Difference = difference;
        }

        #endregion Constructors

        #region Properties (4)

        public int Count
        {
            get; private set;
        }

        public float Difference
        {
            get; private set;
        }

        public float Ranking
        {
            get
            {
                // Example: count 4 with difference 0.5 ranks 2.
                return this.Count * this.Difference;
            }
        }

        public string Term
        {
            get; private set;
        }

        #endregion Properties
    }
}
