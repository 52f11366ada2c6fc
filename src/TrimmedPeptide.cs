/*
 * Plain data holder for one peptide's results, with text fields and integer counts that callers
 * set and read freely, and no validation or logic linking the values.
 */
namespace MSAmanda.Core
{
    public class TrimmedPeptide
    {
        public string DBIndices
        {
            get;
            set;
        }

        public int MissedCleavages
        {
            get;
            set;
        }

        public string Occurrences
        {
            get;
            set;
        }

        public int NrIons
        {
            get;
            set;
        }

        /// <summary>
        /// Set independently of NrIons and never checked against it.
        /// </summary>
        public int MatchedIons
        {
            get;
            set;
        }

        public string Modifications
        {
            get;
            set;
        }

        public string Sequence
        {
            get;
            set;
        }
    }
}
