using System.Collections.Generic;

namespace MSAmanda.Core
{
    /// <summary>
    /// Internal score (lower is better) to the peptides with that score.
    /// </summary>
    public class PrecursorResults : SortedList<double, List<Peptide>>
    {
        public int NumberOfPeptideCandidates
        {
            get;
            set;
        }
    }
}
