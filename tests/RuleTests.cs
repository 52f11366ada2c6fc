/*
 * xUnit tests of single rules: tryptic digestion limits, counts of variable modification forms,
 * fragment ion m/z and neutral losses, tolerance bounds, the internal-to-MSAmanda score mapping,
 * MS1 isotope envelopes, deisotoping and precursor removal. Each test builds its input inline and
 * checks exact values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSAmanda.Core;
using MSAmanda.Utils;
using Xunit;

namespace MSAmanda.Core.Tests
{
    public class RuleTests
    {
        [Fact]
        public void TrypsinDigestionKeepsMissedCleavagesProlineAndLengthLimits()
        {
            var trypsin = new Enzyme("Trypsin", "KR", "P", true);

            // The expected peptides are 13, 7 and 9 residues long, and each tuple's second item is
            // its missed-cleavage count. GGGGGGKCC has 1 because it spans the K.
            var peptides = trypsin.Digest("AAAAAKPAAAAARGGGGGGKCC", 1, 6, 15).ToList();

            // No cut before P; CC is too short and AAAAAKPAAAAARGGGGGGK (one missed cleavage) too long.
            Assert.Equal(new[] { ("AAAAAKPAAAAAR", 0), ("GGGGGGK", 0), ("GGGGGGKCC", 1) }, peptides);
        }

        [Fact]
        public void VariableModificationFormsKeepTheirLimits()
        {
            var oxidation = new Modification("Oxidation", 'M', 15.994915, 15.9994, false);
            var carbamidomethyl = new Modification("Carbamidomethyl", 'C', 57.021464, 57.0513, true);
            var mods = new List<Modification> { oxidation, carbamidomethyl };
            // Counts the forms for MCMMK under three limits. M sits at positions 1, 3 and 4, and
            // the fixed C at position 2.
            int count(int maxNoModifs, int maxNoDynModifs, int maxNumberModSites) =>
                MSAmanda.GetModificationForms("MCMMK", mods, maxNoModifs, maxNoDynModifs, maxNumberModSites).Count;

            // Three M sites: none, three singles, three pairs and, past two per modification, no triple.
            Assert.Equal(7, count(2, 4, 6));
            // Raising the first limit to 3 admits the one triple oxidation, so 7 becomes 8.
            Assert.Equal(8, count(3, 4, 6));
            // With the second limit at 1, only the unmodified form and three single oxidations
            // remain: 4.
            Assert.Equal(4, count(3, 1, 6));
            // Lowering the third limit to 2 also leaves 4 forms.
            Assert.Equal(4, count(3, 4, 2));
            // Index 2 is the C, following Peptide's layout with index 0 as the N-terminus. Every
            // form holds the very same fixed Carbamidomethyl instance there.
            Assert.All(MSAmanda.GetModificationForms("MCMMK", mods, 3, 4, 6), form => Assert.Same(carbamidomethyl, form[2]));
        }

        [Fact]
        public void FragmentIonsOfPEPTIDEK()
        {
            var peptide = new Peptide();
            double[] ions = null;
            IonWithNL[] ionsWithNL = null;

            // Ten null entries cover Length + 2 for the 8 residues. Precursor charge 2 caps
            // fragments at charge 1. The 14 results are 7 cleavage sites times b and y. For
            // example, b1 = 97.05276 + 1.00728 = 98.0600, and y1 = 128.09496 + 18.01056 + 1.00728
            // = 147.1128.
            peptide.CalculateIons(ref ions, ref ionsWithNL, "PEPTIDEK", 2, new Modification[10], 1, 2,
                new InstrumentSetting(), 0, 5000, true, "+2");

            var expected = new[] { 98.0600, 147.1128, 227.1026, 276.1554, 324.1554, 391.1823, 425.2031,
                504.2664, 538.2871, 605.3141, 653.3141, 702.3668, 782.3567, 831.4094 };
            // Ions come out grouped by cleavage site and charge, so they are sorted and rounded
            // before comparing with the ascending list.
            Assert.Equal(expected, ions.OrderBy(i => i).Select(i => Math.Round(i, 4)));
            Assert.Empty(ionsWithNL);

            // At precursor charge 3 the ions come at charge 2 too; with water losses each has a variant.
            peptide.CalculateIons(ref ions, ref ionsWithNL, "PEPTIDEK", 3, new Modification[10], 1, 2,
                new InstrumentSetting { UseWaterLosses = true }, 0, 5000, true, "+2");
            Assert.Empty(ions);
            Assert.Equal(28, ionsWithNL.Length);
            var y7 = ionsWithNL.Single(ion => Math.Abs(ion.Mz - 416.2083) < 0.001);
            // The y7 ion at charge 2 has exactly one variant, 416.2083 − 18.01056/2 ≈ 407.2031.
            Assert.Equal(407.2031, y7.Single(), 3);
        }

        [Fact]
        public void ToleranceBoundsInPpmAndDa()
        {
            // 10 ppm of 1000 is 0.01, while the DA width stays 0.02 whatever the m/z.
            Assert.Equal(999.99, new Tolerance(10, MassUnit.PPM).CalculateLowerBound(1000), 6);
            Assert.Equal(1000.01, new Tolerance(10, MassUnit.PPM).CalculateUpperBound(1000), 6);
            Assert.Equal(499.98, new Tolerance(0.02, MassUnit.DA).CalculateLowerBound(500), 6);
            Assert.Equal(500.02, new Tolerance(0.02, MassUnit.DA).CalculateUpperBound(500), 6);
        }

        [Fact]
        public void InternalScoreConvertsToMSAmandaScore()
        {
            // The tests fix the mapping: 0.001 gives 30, and 1, 2 and −0.5 all give 1.
            Assert.Equal(30, MSAmandaEngine.InternalScore2MSAmandaScore(0.001), 6);
            Assert.Equal(1, MSAmandaEngine.InternalScore2MSAmandaScore(1));
            Assert.Equal(1, MSAmandaEngine.InternalScore2MSAmandaScore(2));
            Assert.Equal(1, MSAmandaEngine.InternalScore2MSAmandaScore(-0.5));
        }

        [Fact]
        public void IsotopeEnvelopeGivesTheMonoisotopicPeak()
        {
            // Three peaks about 0.5017 apart form a charge-2 envelope, and the peak at 700 is
            // unrelated. The search starts from the middle peak.
            var peaks = new List<AMassCentroid>
            {
                new AMassCentroid { Position = 500.0, Intensity = 100 },
                new AMassCentroid { Position = 500.5017, Intensity = 80 },
                new AMassCentroid { Position = 501.0034, Intensity = 40 },
                new AMassCentroid { Position = 700.0, Intensity = 90 }
            };

            var envelope = IsotopicDistribution.GetIsotopicDistributionMS1(peaks, peaks[1], out var charge, out var monoisotopic);

            Assert.Equal(2, charge);
            Assert.Same(peaks[0], monoisotopic);
            Assert.Equal(peaks.Take(3), envelope);
        }

        /// <summary>
        /// Fills a spectrum by Spectrum's documented pattern. The precursor charge is fixed at 2,
        /// which caps the z values DeisotopeSpectrum tries.
        /// </summary>
        private static Spectrum SpectrumWith(double precursorMz, params (double Mz, double Intensity)[] peaks)
        {
            var spectrum = new Spectrum { Precursor = new Precursor { MOverZ = precursorMz, Charge = 2 } };
            foreach (var (mz, intensity) in peaks)
            {
                spectrum.Peaks[ChemicalUtils.GetMassIndex(mz)] = intensity;
                spectrum.Masses.Add(mz);
            }
            return spectrum;
        }

        [Fact]
        public void DeisotopingRemovesTheIsotopePeak()
        {
            // The 450.0 peak lies far from the others, so it is kept despite its low intensity.
            var spectrum = SpectrumWith(800, (300.0, 1000), (300.5017, 400), (301.0034, 300), (450.0, 200));

            SpectrumProcessor2.DeisotopeSpectrum(spectrum);

            Assert.Equal(new[] { 300.0, 450.0 }, spectrum.Masses);
            // Peaks must lose the same entries as Masses.
            Assert.Equal(new[] { ChemicalUtils.GetMassIndex(300.0), ChemicalUtils.GetMassIndex(450.0) }, spectrum.Peaks.Keys.OrderBy(k => k));
        }

        [Fact]
        public void RemovePrecursorRemovesItAndItsWaterLoss()
        {
            // 490.99472 is the precursor less H2O at charge 2.
            var spectrum = SpectrumWith(500, (400.0, 10), (490.99472, 10), (500.005, 10));

            // One neutral loss and no modifications give three targets: 500, the water loss and
            // the ammonia loss. With 0.02 Da, 500.005 and 490.99472 fall inside and are removed,
            // while 400.0 stays.
            SpectrumProcessor2.RemovePrecursor(spectrum, 2, 1, new Modification[0], true, new Tolerance(0.02, MassUnit.DA));

            Assert.Equal(new[] { 400.0 }, spectrum.Masses);
            // The Peaks dictionary shrinks along with Masses.
            Assert.Single(spectrum.Peaks);
        }
    }
}
