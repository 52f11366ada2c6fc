/*
 * Cleans an MS2 spectrum in place. RemovePrecursor drops peaks near the precursor m/z or near its
 * neutral-loss positions, and DeisotopeSpectrum drops weaker peaks that sit one isotope spacing
 * above a kept peak. Both delete through RemovePeak, which edits Masses and Peaks together, so the
 * two stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSAmanda.Utils;

namespace MSAmanda.Core
{
    public static class SpectrumProcessor2
    {
        /// <summary>
        /// Removes the peaks of the precursor and of its water, ammonia and modification losses.
        /// </summary>
        public static void RemovePrecursor(Spectrum spectrum, int maxNumberNeutralLossModifications,
            int maxNumberNeutralLoss, Modification[] modifications, bool useMonoisotopicMass, Tolerance ms2)
        {
            var _mz = spectrum.Precursor.MOverZ;
            var _charge = spectrum.Precursor.Charge;
            // The unshifted precursor m/z is itself a target. A loss of mass M at charge z moves
            // m/z down by M/z: in the test, 500 at charge 2 less water (18.01056 / 2) gives
            // 490.99472.
            var _precursorPeaks = new List<double> { _mz };
            for (int k = 1; k <= maxNumberNeutralLoss; k++)
            {
                _precursorPeaks.Add(_mz - k * ChemicalUtils.WaterMass(useMonoisotopicMass) / _charge);
                _precursorPeaks.Add(_mz - k * ChemicalUtils.AmmoniaMass(useMonoisotopicMass) / _charge);
            }
            // Each modification with a neutral loss adds its loss 1 to
            // maxNumberNeutralLossModifications times. An empty array adds nothing.
            foreach (var _modification in modifications.Where(m => m.NeutralLoss != 0))
            {
                for (int j = 1; j <= maxNumberNeutralLossModifications; j++)
                    _precursorPeaks.Add(_mz - j * _modification.NeutralLoss / _charge);
            }

            // The bounds are strict, so a peak exactly on a window edge stays. Matches are
            // collected to a list first, because removing from the SortedSet while enumerating it
            // would throw.
            var _remove = spectrum.Masses.Where(peak => _precursorPeaks.Any(mz =>
                peak > ms2.CalculateLowerBound(mz) && peak < ms2.CalculateUpperBound(mz))).ToList();
            foreach (var _peak in _remove)
                RemovePeak(spectrum, _peak);
        }

        /// <summary>
        /// Going up in m/z, removes each peak that lies one isotope spacing (at a charge up to the
        /// precursor's) above a kept, more intense peak.
        /// </summary>
        public static void DeisotopeSpectrum(Spectrum spectrum)
        {
            var _kept = new List<double>();
            // Snapshot of the masses in ascending order, since RemovePeak changes Masses inside
            // the loop.
            foreach (var _peak in spectrum.Masses.ToList())
            {
                var _intensity = spectrum.Peaks[ChemicalUtils.GetMassIndex(_peak)];
                var _isIsotope = false;
                // Walks kept peaks from the highest down. Kept peaks ascend, so once the gap
                // exceeds one spacing plus tolerance, all earlier ones are farther and the loop
                // stops. It also stops at the first match.
                for (int i = _kept.Count - 1; i >= 0 && !_isIsotope
                    && _peak - _kept[i] <= IsotopicDistribution.IsotopeSpacing + IsotopicDistribution.IsotopeSpacingTolerance; i--)
                {
                    var _distance = _peak - _kept[i];
                    // The kept peak must be strictly more intense, and the gap must match
                    // spacing/z for some z from 1 to the precursor charge. Charge 0 gives no z, so
                    // nothing is removed. In the test, 300.5017 matches 300.0 at z = 2 and is
                    // removed. Then 301.0034 is compared with the kept 300.0 and matches at z = 1.
                    _isIsotope = spectrum.Peaks[ChemicalUtils.GetMassIndex(_kept[i])] > _intensity
                        && Enumerable.Range(1, spectrum.Precursor.Charge).Any(z =>
                            Math.Abs(_distance - IsotopicDistribution.IsotopeSpacing / z) <= IsotopicDistribution.IsotopeSpacingTolerance);
                }
                if (_isIsotope) RemovePeak(spectrum, _peak);
                else _kept.Add(_peak);
            }
        }

        /// <summary>
        /// Uses the same GetMassIndex key as the code that fills Peaks. Otherwise the dictionary
        /// entry would outlive its mass.
        /// </summary>
        private static void RemovePeak(Spectrum spectrum, double mz)
        {
            spectrum.Masses.Remove(mz);
            spectrum.Peaks.Remove(ChemicalUtils.GetMassIndex(mz));
        }
    }
}
