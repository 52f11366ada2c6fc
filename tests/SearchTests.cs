/*
 * End-to-end xUnit tests of MSAmandaEngine.PerformSearch on synthetic charge-2 spectra made from b
 * and y ion masses of known peptides. The FASTA files are written to temp paths. They cover
 * first-search ranking, an unreadable FASTA, decoy-only hits, dropping targets that a decoy
 * equals, merging references across two files, and the second search of co-isolated precursors
 * taken from MS1 peaks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MSAmanda.Core;
using MSAmanda.Utils;
using Xunit;

namespace MSAmanda.Core.Tests
{
    public class SearchTests
    {
        // Monoisotopic residue masses, water and proton, for the spectra the tests make.
        private static readonly Dictionary<char, double> Residues = new Dictionary<char, double>
        {
            ['A'] = 71.03711, ['D'] = 115.02694, ['E'] = 129.04259, ['F'] = 147.06841, ['G'] = 57.02146,
            ['I'] = 113.08406, ['K'] = 128.09496, ['L'] = 113.08406, ['P'] = 97.05276, ['R'] = 156.10111,
            ['S'] = 87.03203, ['T'] = 101.04768, ['V'] = 99.06841, ['W'] = 186.07931, ['Y'] = 163.06333
        };
        private const double Water = 18.01056;
        private const double Proton = 1.00728;

        /// <summary>
        /// P2 swaps PEPTIDEK to PETPIDEK and GFY to GYF. Its tryptic peptides therefore match P1's
        /// in mass but not in order, and GGWLK is shared.
        /// </summary>
        private const string Targets = ">P1 first protein\nPEPTIDEKVLSDAGFYRGGWLK\n>P2\nPETPIDEKVLSDAGYFRGGWLK\n";

        /// <summary>
        /// Doubly charged m/z from neutral mass plus water and two protons. For PEPTIDEK,
        /// (909.44434 + 18.01056 + 2.01456) / 2 = 464.73473.
        /// </summary>
        private static double PrecursorMz(string peptide) => (peptide.Sum(r => Residues[r]) + Water + 2 * Proton) / 2;

        /// <summary>
        /// A spectrum of charge 2 at the precursor of the first peptide, holding the singly charged b
        /// and y ions of every peptide and four noise peaks.
        /// </summary>
        private static Spectrum SpectrumOf(int id, params string[] peptides)
        {
            var spectrum = new Spectrum
            {
                SpectrumId = id,
                Precursor = new Precursor { MOverZ = PrecursorMz(peptides[0]), Charge = 2 }
            };
            // Four noise peaks, all far weaker than the fragment peaks at 1000.
            var peaks = new List<(double Mz, double Intensity)> { (150.55, 50), (333.33, 80), (555.55, 60), (777.77, 70) };
            foreach (var peptide in peptides)
            {
                // For each cleavage i, b is the prefix mass plus a proton, and y is the suffix
                // plus water and a proton. These are the singly charged ions CalculateIons
                // predicts. A mass shared by two peptides collapses into one peak.
                for (int i = 1; i < peptide.Length; i++)
                {
                    peaks.Add((peptide.Take(i).Sum(r => Residues[r]) + Proton, 1000));
                    peaks.Add((peptide.Skip(i).Sum(r => Residues[r]) + Water + Proton, 1000));
                }
            }
            foreach (var (mz, intensity) in peaks)
            {
                spectrum.Peaks[ChemicalUtils.GetMassIndex(mz)] = intensity;
                spectrum.Masses.Add(mz);
            }
            return spectrum;
        }

        private static string WriteFasta(string content)
        {
            // Returns the path of a new temp file holding the content.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }

        private static MSAmandaEngine Engine(List<FastaDBFile> files, bool decoySearch = false, int maxRank = 5,
            bool skipTargetInDecoy = false, bool secondSearch = false)
        {
            // Fixed search setup: default instrument settings, trypsin as in RuleTests, a 10 ppm
            // and a 0.02 Da tolerance, and no modifications.
            return new MSAmandaEngine("", "", 100, 100, files, new InstrumentSetting(),
                new Enzyme("Trypsin", "KR", "P", true), decoySearch, new Tolerance(10, MassUnit.PPM),
                new Tolerance(0.02, MassUnit.DA), new List<Modification>(), MaxRank: maxRank,
                SkipTargetMatchIfPresentInDecoyDatabase: skipTargetInDecoy, PerformSecondSearch: secondSearch);
        }

        /// <summary>
        /// Sequences at rank 1 across every score bucket.
        /// </summary>
        private static List<string> RankOne(PrecursorResults results) =>
            results.Values.SelectMany(p => p).Where(p => p.MSAmandaRank == 1).Select(p => p.Sequence).ToList();

        [Fact]
        public void FirstSearchRanksEachSpectrumsPeptideFirst()
        {
            var fasta = WriteFasta(Targets);
            var engine = Engine(new List<FastaDBFile> { new FastaDBFile(fasta, fasta) });
            var messages = new List<string>();
            // Collects each message text the engine raises.
            engine.MessageNotificationEvent += (sender, e) => messages.Add(e.Message);

            // The result is indexed by spectrum id.
            var results = engine.PerformSearch(new List<Spectrum> { SpectrumOf(1, "PEPTIDEK"), SpectrumOf(2, "VLSDAGFYR") });

            Assert.Equal(new[] { "PEPTIDEK" }, RankOne(results[1].ResultsFirstSearchTarget));
            Assert.Equal(new[] { "VLSDAGFYR" }, RankOne(results[2].ResultsFirstSearchTarget));
            // The permuted peptide of P2 has the same mass and scores worse.
            Assert.Equal("PETPIDEK", results[1].ResultsFirstSearchTarget.Values[1][0].Sequence);
            // VLSDAGFYR and VLSDAGYFR give the two buckets.
            Assert.Equal(2, results[2].ResultsFirstSearchTarget.Count);
            // The accession is only the header's first word.
            Assert.Equal("P1", results[1].ResultsFirstSearchTarget.Values[0][0].ProteinReferences.Single().Accession);
            Assert.Contains("Identifying Peptides", messages);
            Assert.Contains(messages, m => m.StartsWith("Searched 2 spectra"));
        }

        [Fact]
        public void UnreadableFastaGivesEmptyResultsAndAMessage()
        {
            // A path inside a temp subfolder the test never creates.
            var missing = Path.Combine(Path.GetTempPath(), "missing", "none.fasta");
            var engine = Engine(new List<FastaDBFile> { new FastaDBFile(missing, missing) });
            var messages = new List<string>();
            engine.MessageNotificationEvent += (sender, e) => messages.Add(e.Message);

            var results = engine.PerformSearch(new List<Spectrum> { SpectrumOf(1, "PEPTIDEK") });

            // The spectrum still gets an entry, just an empty one.
            Assert.Empty(results[1].ResultsFirstSearchTarget);
            Assert.Contains(messages, m => m.StartsWith("Cannot read FASTA file"));
        }

        [Fact]
        public void DecoyOnlyPeptideLandsInTheDecoys()
        {
            var target = WriteFasta(Targets);
            // P1 reversed: its peptide YFGADSLVK is in no target protein.
            var decoy = WriteFasta(">REV_P1\nKLWGGRYFGADSLVKEDITPEP\n");
            var engine = Engine(new List<FastaDBFile> { new FastaDBFile(target, decoy) }, decoySearch: true);

            var results = engine.PerformSearch(new List<Spectrum> { SpectrumOf(1, "YFGADSLVK") })[1];

            Assert.Equal(new[] { "YFGADSLVK" }, RankOne(results.ResultsFirstSearchDecoy));
            var reference = results.ResultsFirstSearchDecoy.Values[0][0].ProteinReferences.Single();
            Assert.True(reference.IsDecoy);
            // References carry the decoy file's full path.
            Assert.Equal(Path.GetFullPath(decoy), reference.FileName);
            Assert.DoesNotContain(results.ResultsFirstSearchTarget.Values.SelectMany(p => p), p => p.Sequence == "YFGADSLVK");
        }

        [Fact]
        public void SkipOptionDropsATargetThatADecoyEquals()
        {
            var target = WriteFasta(Targets);
            // The decoy also contains PEPTIDEK, so target and decoy share that peptide.
            var decoy = WriteFasta(">REV_X\nPEPTIDEKAAGR\n");
            foreach (var skip in new[] { false, true })
            {
                var engine = Engine(new List<FastaDBFile> { new FastaDBFile(target, decoy) }, decoySearch: true,
                    skipTargetInDecoy: skip);

                var results = engine.PerformSearch(new List<Spectrum> { SpectrumOf(1, "PEPTIDEK") })[1];

                Assert.Equal(new[] { "PEPTIDEK" }, RankOne(results.ResultsFirstSearchDecoy));
                // The decoy match stays either way, and the target match disappears only when skip
                // is set.
                Assert.Equal(skip ? new string[0] : new[] { "PEPTIDEK" }, RankOne(results.ResultsFirstSearchTarget));
            }
        }

        [Fact]
        public void TwoFastaFilesKeepMaxRankScoresAndMergeReferences()
        {
            var first = WriteFasta(">A1\nPEPTIDEKGGWLK\n");
            // PEPTIDEK appears in A1 and B1, and PETPIDEK only in B2.
            var second = WriteFasta(">B1\nPEPTIDEKWAGR\n>B2\nPETPIDEKWAGR\n");
            var engine = Engine(new List<FastaDBFile> { new FastaDBFile(first, first), new FastaDBFile(second, second) },
                maxRank: 2);

            var results = engine.PerformSearch(new List<Spectrum> { SpectrumOf(1, "PEPTIDEK") })[1].ResultsFirstSearchTarget;

            // MaxRank 2 keeps two score buckets.
            Assert.Equal(2, results.Count);
            var best = results.Values[0].Single();
            Assert.Equal("PEPTIDEK", best.Sequence);
            // The match found in both files is a single peptide, with one reference per file in
            // file order.
            Assert.Equal(new[] { Path.GetFullPath(first), Path.GetFullPath(second) },
                best.ProteinReferences.Select(r => r.FileName));
        }

        [Fact]
        public void SecondSearchFindsTheCoIsolatedPeptide()
        {
            var fasta = WriteFasta(Targets);
            // The spectrum holds fragments of both peptides, but its precursor is PEPTIDEK's.
            var spectrum = SpectrumOf(1, "PEPTIDEK", "VLSDAGFYR");
            foreach (var peptide in new[] { "PEPTIDEK", "VLSDAGFYR" })
            {
                spectrum.PrecursorsPeaks.Add(new AMassCentroid { Position = PrecursorMz(peptide), Intensity = 1000 });
                // Each MS1 monoisotopic peak is followed by an isotope at half intensity and
                // 1.00336/2 above it, which marks the envelope as charge 2.
                spectrum.PrecursorsPeaks.Add(new AMassCentroid { Position = PrecursorMz(peptide) + 1.00336 / 2, Intensity = 500 });
            }
            var engine = Engine(new List<FastaDBFile> { new FastaDBFile(fasta, fasta) }, secondSearch: true);

            var results = engine.PerformSearch(new List<Spectrum> { spectrum })[1];

            Assert.Equal(new[] { "PEPTIDEK" }, RankOne(results.ResultsFirstSearchTarget));
            // Only the other precursor gets a second-search entry, keyed by its exact m/z.
            var second = Assert.Single(results.ResultsSecondSearchTarget);
            Assert.Equal(PrecursorMz("VLSDAGFYR"), second.Key);
            Assert.Equal(new[] { "VLSDAGFYR" }, RankOne(second.Value));

            // An MS1 peak of unknown charge is tried at charges 2 and 3; the empty charge-2 result
            // at the same m/z must not hide the charge-3 match.
            var tripleMz = (PrecursorMz("VLSDAGFYRGGWLK") * 2 + Proton) / 3;
            var spectrum2 = SpectrumOf(2, "PEPTIDEK", "VLSDAGFYRGGWLK");
            spectrum2.PrecursorsPeaks.Add(new AMassCentroid { Position = tripleMz, Intensity = 1000 });
            // The single entry must sit at tripleMz and hold the charge-3 match.
            var second2 = Assert.Single(engine.PerformSearch(new List<Spectrum> { spectrum2 })[2].ResultsSecondSearchTarget);
            Assert.Equal(tripleMz, second2.Key);
            Assert.Equal(new[] { "VLSDAGFYRGGWLK" }, RankOne(second2.Value));
        }
    }
}
