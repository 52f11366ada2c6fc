/*
 * Gathers one spectrum's search results. First-search target and decoy results are keyed by
 * internal score, and second-search ones by precursor m/z. The tests read the collection for each
 * spectrum by its id.
 */
using System.Collections.Generic;

namespace MSAmanda.Core
{
    public class SpectrumMatchesCollection
    {
        public Spectrum Spectrum
        {
            get;
            set;
        }

        public Spectrum SpectrumCleanedSS
        {
            get;
            set;
        }

        public PrecursorResults ResultsFirstSearchTarget
        {
            get;
            set;
        }

        public PrecursorResults ResultsFirstSearchDecoy
        {
            get;
            set;
        }

        /// <summary>
        /// The second search's matches by precursor m/z.
        /// </summary>
        public Dictionary<double, PrecursorResults> ResultsSecondSearchTarget
        {
            get;
            set;
        }

        /// <summary>
        /// The decoy counterpart of ResultsSecondSearchTarget, keyed the same way.
        /// </summary>
        public Dictionary<double, PrecursorResults> ResultsSecondSearchDecoy
        {
            get;
            set;
        }
    }
}
