using System.Collections.Generic;

namespace MSAmanda.Core
{
    public class Result
    {
        public int SpectrumId
        {
            get;
            set;
        }

        /// <summary>
        /// The matches by precursor m/z.
        /// </summary>
        public Dictionary<double, PrecursorResults> Scores
        {
            get;
            set;
        }
    }
}
