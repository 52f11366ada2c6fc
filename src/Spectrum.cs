using System.Collections.Generic;

namespace MSAmanda.Core
{
    /// <summary>
    /// An MS2 spectrum. A peak is filled as <c>Peaks[ChemicalUtils.GetMassIndex(mz)] = intensity;
    /// Masses.Add(mz);</c>. PrecursorsPeaks are the MS1 peaks around the precursor.
    /// </summary>
    public class Spectrum
    {
        public int SpectrumId
        {
            get;
            set;
        }

        public Precursor Precursor
        {
            get;
            set;
        }

        public List<AMassCentroid> PrecursorsPeaks
        {
            get;
            set;
        } = new List<AMassCentroid>();

        public Dictionary<int, double> Peaks
        {
            get;
            set;
        } = new Dictionary<int, double>();

        public SortedSet<double> Masses
        {
            get;
            set;
        } = new SortedSet<double>();

        /// <summary>
        /// A copy with the same id, Precursor and PrecursorsPeaks, and its own Peaks and Masses.
        /// </summary>
        public Spectrum CloneForSS()
        {
            return new Spectrum
            {
                SpectrumId = SpectrumId,
                Precursor = Precursor,
                PrecursorsPeaks = PrecursorsPeaks,
                Peaks = new Dictionary<int, double>(Peaks),
                Masses = new SortedSet<double>(Masses)
            };
        }

        /// <summary>
        /// A copy whose precursor is a co-isolated one, searched in the second search.
        /// </summary>
        public Spectrum CreateMultiplexForSSWithPrecursor(double mz, int charge, bool useMonoisotopicMass,
            double intensity, int rank)
        {
            var _multiplex = CloneForSS();
            _multiplex.Precursor = new Precursor { MOverZ = mz, Charge = charge, Intensity = intensity, Rank = rank };
            return _multiplex;
        }
    }
}
