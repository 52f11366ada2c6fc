/*
 * Finds the isotope envelope of an MS1 peak. It steps from that peak both ways by the isotope
 * spacing divided by the charge, and at each step takes the first listed peak within 0.01 of the
 * expected position. A known charge is walked directly. For charge 0, charges 1 to 4 are tried and
 * the longest envelope is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MSAmanda.Core
{
    public static class IsotopicDistribution
    {
        /// <summary>
        /// The mass difference of neighbouring isotope peaks at charge 1.
        /// </summary>
        internal const double IsotopeSpacing = 1.0033548;

        internal const double IsotopeSpacingTolerance = 0.01;

        /// <summary>
        /// The isotope envelope of peak among peaks, ascending, as the objects of the list; for a
        /// peak of unknown charge the charge of 1..4 that finds most members.
        /// </summary>
        public static List<AMassCentroid> GetIsotopicDistributionMS1(List<AMassCentroid> peaks, AMassCentroid peak,
            out int charge, out AMassCentroid monoisotopic)
        {
            charge = peak.Charge;
            var _envelope = GetEnvelope(peaks, peak, charge);
            if (charge == 0)
            {
                for (int z = 1; z <= 4; z++)
                {
                    var _candidate = GetEnvelope(peaks, peak, z);
                    // The test is strictly greater, so on a tie the lower charge wins; if no
                    // charge finds a neighbour, charge stays 0 and the envelope is the peak alone.
                    if (_candidate.Count > _envelope.Count)
                    {
                        _envelope = _candidate;
                        charge = z;
                    }
                }
            }
            // Lower neighbours are inserted at the front, so the first element is the lowest-m/z
            // member.
            monoisotopic = _envelope[0];
            return _envelope;
        }

        private static List<AMassCentroid> GetEnvelope(List<AMassCentroid> peaks, AMassCentroid peak, int charge)
        {
            var _envelope = new List<AMassCentroid> { peak };
            if (charge == 0) return _envelope;
            // At charge 2 the step is about 0.5017 m/z.
            var _step = IsotopeSpacing / charge;
            for (var _next = GetNeighbour(peaks, peak, -_step); _next != null; _next = GetNeighbour(peaks, _next, -_step))
                _envelope.Insert(0, _next);
            for (var _next = GetNeighbour(peaks, peak, _step); _next != null; _next = GetNeighbour(peaks, _next, _step))
                _envelope.Add(_next);
            return _envelope;
        }

        private static AMassCentroid GetNeighbour(List<AMassCentroid> peaks, AMassCentroid peak, double step)
        {
            return peaks.FirstOrDefault(p => Math.Abs(p.Position - peak.Position - step) <= IsotopeSpacingTolerance);
        }
    }
}
