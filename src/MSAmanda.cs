/*
 * Searches spectra against peptides digested from a target FASTA file and, optionally, its decoy
 * file. Search2 reads both into one protein list and digests them into distinct peptides with
 * their protein references. It expands each peptide into modification forms sorted by neutral
 * mass, then scores every spectrum in parallel against the forms whose mass falls in its precursor
 * window. Scoring removes precursor peaks, can deisotope, and ranks peaks by intensity per 100 m/z
 * window. A match's score is the lowest binomial chance of its fragment hits over a range of peak
 * depths, and each spectrum keeps up to maxRank distinct scores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MSAmanda.Utils;

namespace MSAmanda.Core
{
    /// <summary>
    /// The search of one FASTA database (with its decoys) against a list of spectra.
    /// </summary>
    public class MSAmanda
    {
        public delegate void NotificationEventHandler(object sender, MessageEventArgs e);

        private readonly FastaDBFile _fastaDB;
        private readonly string _amandaDbDirectory;
        private readonly string _nodeScratchDirectory;
        private readonly Enzyme _enzyme;
        private readonly int _missedCleavages;
        private readonly List<Spectrum> _spectra;
        private readonly bool _useDecoySearch;
        private readonly int _maxRank;
        private readonly double _coresPercentage;
        private readonly List<Modification> _modifications;
        private readonly Tolerance _ms1Tolerance;
        private readonly Tolerance _ms2Tolerance;
        private readonly int _maxNumberProteins;
        private readonly bool _performDeisotoping;
        private readonly int _maxNumberNeutralLoss;
        private readonly int _maxNumberNeutralLossModifications;
        private readonly int _maxMultiplePrec;
        private readonly int _maxNumberModSites;
        private readonly int _minimumPepLength;
        private readonly int _maximumPepLength;
        private readonly int _maxNoModifs;
        private readonly int _maxNoDynModifs;
        private readonly InstrumentSetting _instrumentSetting;
        private readonly bool _useMonoisotopicMass;
        private readonly string _maxAllowedChargeState;
        private readonly int _minPeakDepth;
        private readonly int _maxPeakDepth;

        /// <summary>
        /// The two directories are kept and need no files; maxMultiplePrec is applied by the caller.
        /// </summary>
        public MSAmanda(FastaDBFile fastaDB, string amandaDbDirectory, string nodeScratchDirectory, Enzyme enzyme,
            int missedCleavages, List<Spectrum> spectra, bool useDecoySearch, int maxRank, double coresPercentage,
            List<Modification> modifications, Tolerance ms1Tolerance, Tolerance ms2Tolerance, int maxNumberProteins,
            bool performDeisotoping, int maxNumberNeutralLoss, int maxNumberNeutralLossModifications,
            int maxMultiplePrec, int maxNumberModSites, int minimumPepLength, int maximumPepLength, int maxNoModifs,
            int maxNoDynModifs, InstrumentSetting instrumentSetting, bool useMonoisotopicMass,
            string maxAllowedChargeState, int minPeakDepth, int maxPeakDepth)
        {
            _fastaDB = fastaDB;
            _amandaDbDirectory = amandaDbDirectory;
            _nodeScratchDirectory = nodeScratchDirectory;
            _enzyme = enzyme;
            _missedCleavages = missedCleavages;
            _spectra = spectra;
            _useDecoySearch = useDecoySearch;
            _maxRank = maxRank;
            _coresPercentage = coresPercentage;
            _modifications = modifications;
            _ms1Tolerance = ms1Tolerance;
            _ms2Tolerance = ms2Tolerance;
            _maxNumberProteins = maxNumberProteins;
            _performDeisotoping = performDeisotoping;
            _maxNumberNeutralLoss = maxNumberNeutralLoss;
            _maxNumberNeutralLossModifications = maxNumberNeutralLossModifications;
            _maxMultiplePrec = maxMultiplePrec;
            _maxNumberModSites = maxNumberModSites;
            _minimumPepLength = minimumPepLength;
            _maximumPepLength = maximumPepLength;
            _maxNoModifs = maxNoModifs;
            _maxNoDynModifs = maxNoDynModifs;
            _instrumentSetting = instrumentSetting;
            _useMonoisotopicMass = useMonoisotopicMass;
            _maxAllowedChargeState = maxAllowedChargeState;
            _minPeakDepth = minPeakDepth;
            _maxPeakDepth = maxPeakDepth;
        }

        public event NotificationEventHandler MessageNotificationEvent;

        /// <summary>
        /// One Result per spectrum with its best maxRank scores; an empty list and successful false
        /// when a FASTA file cannot be read.
        /// </summary>
        public List<Result> Search2(out bool successful)
        {
            var _proteins = new List<(string Accession, string Sequence, bool IsDecoy)>();
            // The decoy file is read only when decoy search is on and the target read succeeded;
            // both append to one list, tagged by IsDecoy.
            successful = ReadFasta(_fastaDB.FastaTarget.FullPath, false, _proteins)
                && (!_useDecoySearch || ReadFasta(_fastaDB.FastaDecoy.FullPath, true, _proteins));
            if (!successful) return new List<Result>();

            var _candidates = BuildCandidates(_proteins);
            SendMessage($"Built {_candidates.Count} peptide candidates from {_proteins.Count} proteins");

            var _results = new Result[_spectra.Count];
            var _options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, (int)(Environment.ProcessorCount * _coresPercentage / 100))
            };
            // Each index writes only its own slot of a pre-sized array, so results keep spectrum
            // order without locking.
            Parallel.For(0, _spectra.Count, _options, i => _results[i] = SearchSpectrum(_spectra[i], _candidates));
            SendMessage($"Searched {_spectra.Count} spectra");
            return _results.ToList();
        }

        private bool ReadFasta(string path, bool isDecoy, List<(string Accession, string Sequence, bool IsDecoy)> proteins)
        {
            string[] _lines;
            try
            {
                _lines = File.ReadAllLines(path);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SendMessage($"Cannot read FASTA file {path}: {e.Message}");
                return false;
            }

            string _accession = null;
            var _sequence = new StringBuilder();
            // The appended ">" acts as one more header, so the last protein is stored by the same
            // branch as the others; lines before the first header are dropped there because no
            // accession is set yet.
            foreach (var _line in _lines.Append(">"))
            {
                if (!_line.StartsWith(">"))
                {
                    // Residues are uppercased so lowercase FASTA letters still match the residue
                    // table.
                    _sequence.Append(_line.Trim().ToUpperInvariant());
                    continue;
                }
                if (_accession != null) proteins.Add((_accession, _sequence.ToString(), isDecoy));
                // The accession is the first whitespace-separated word after ">", so ">sp|P1 some
                // text" gives "sp|P1"; a bare ">" gives "".
                _accession = _line.Substring(1).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                _sequence.Clear();
            }
            SendMessage($"Read {path}");
            return true;
        }

        /// <summary>
        /// Every modification form of every distinct peptide of the proteins, sorted by mass.
        /// </summary>
        private List<(double Mass, Peptide Peptide)> BuildCandidates(List<(string Accession, string Sequence, bool IsDecoy)> proteins)
        {
            var _bySequence = new Dictionary<string, Peptide>();
            foreach (var _protein in proteins)
            {
                foreach (var (_sequence, _missed) in _enzyme.Digest(_protein.Sequence, _missedCleavages,
                    _minimumPepLength, _maximumPepLength))
                {
                    // A peptide holding any letter outside the 20 residues is skipped, since no
                    // mass could be summed for it.
                    if (!_sequence.All(ChemicalUtils.AminoAcids.ContainsKey)) continue;
                    if (!_bySequence.TryGetValue(_sequence, out var _peptide))
                    {
                        // A peptide found in several proteins keeps the missed-cleavage count of
                        // its first occurrence.
                        _peptide = new Peptide { Sequence = _sequence, MissedCleavages = _missed, ProteinReferences = new List<ProteinReference>() };
                        _bySequence.Add(_sequence, _peptide);
                    }
                    // At most _maxNumberProteins references are kept, and a protein is listed once
                    // even if the peptide occurs in it twice; target and decoy proteins with the
                    // same accession count as different.
                    if (_peptide.ProteinReferences.Count < _maxNumberProteins && !_peptide.ProteinReferences.Any(r =>
                        r.Accession == _protein.Accession && r.IsDecoy == _protein.IsDecoy))
                        _peptide.ProteinReferences.Add(new ProteinReference { Accession = _protein.Accession, IsDecoy = _protein.IsDecoy });
                }
            }

            var _water = ChemicalUtils.WaterMass(_useMonoisotopicMass);
            var _candidates = new List<(double Mass, Peptide Peptide)>();
            foreach (var _peptide in _bySequence.Values)
            {
                foreach (var _form in GetModificationForms(_peptide.Sequence, _modifications, _maxNoModifs,
                    _maxNoDynModifs, _maxNumberModSites))
                {
                    // Each form gets its own Peptide from CopyWith, which is passed the peptide's
                    // reference list.
                    var _candidate = _peptide.CopyWith(_peptide.ProteinReferences);
                    _candidate.Modifications = _form;
                    // The stored mass is the residue mass plus one water, the same neutral mass
                    // SearchSpectrum derives from the precursor m/z.
                    _candidates.Add((Peptide.GetResidueMass(_peptide.Sequence, _form, _useMonoisotopicMass) + _water, _candidate));
                }
            }
            // The mass sort lets SearchSpectrum find its precursor window by binary search and
            // stop at the first mass above it.
            _candidates.Sort((a, b) => a.Mass.CompareTo(b.Mass));
            return _candidates;
        }

        /// <summary>
        /// The fixed modifications on every site they fit, with every combination of the variable
        /// ones: at most maxNoModifs of one, maxNoDynModifs in all, on the first maxNumberModSites
        /// sites each could take, one modification per position; the form without them too.
        /// </summary>
        internal static List<Modification[]> GetModificationForms(string sequence, List<Modification> modifications,
            int maxNoModifs, int maxNoDynModifs, int maxNumberModSites)
        {
            // Slot 0 is the N-terminus, slots 1..Length the residues and Length+1 the C-terminus,
            // so a 7-residue peptide needs 9 slots.
            var _fixed = new Modification[sequence.Length + 2];
            foreach (var _modification in modifications.Where(m => m.Fixed))
            {
                // A fixed modification takes a site only if no earlier fixed one holds it, so list
                // order settles conflicts.
                foreach (var _position in GetSites(sequence, _modification).Where(p => _fixed[p] == null))
                    _fixed[_position] = _modification;
            }

            var _sites = new List<(int Position, Modification Modification)>();
            foreach (var _modification in modifications.Where(m => !m.Fixed))
            {
                // Take limits each variable modification to its first maxNumberModSites free
                // slots, left to right: with a limit of 2 and M in slots 2, 5 and 8, only 2 and 5
                // can be oxidized.
                _sites.AddRange(GetSites(sequence, _modification).Where(p => _fixed[p] == null)
                    .Take(maxNumberModSites).Select(p => (p, _modification)));
            }

            var _forms = new List<Modification[]>();
            AddModificationForms(_fixed, _sites, 0, 0, maxNoModifs, maxNoDynModifs, _forms);
            return _forms;
        }

        private static void AddModificationForms(Modification[] form, List<(int Position, Modification Modification)> sites,
            int nextSite, int placed, int maxNoModifs, int maxNoDynModifs, List<Modification[]> forms)
        {
            // Each call records the current form before going deeper, so two sites a and b with
            // maxNoDynModifs 2 yield four forms: none, a, a with b, and b.
            forms.Add((Modification[])form.Clone());
            if (placed >= maxNoDynModifs) return;
            for (int i = nextSite; i < sites.Count; i++)
            {
                var (_position, _modification) = sites[i];
                // A slot already taken by another variable modification is skipped, and
                // maxNoModifs caps how many slots in the form already hold this same modification.
                if (form[_position] != null || form.Count(m => m == _modification) >= maxNoModifs) continue;
                form[_position] = _modification;
                AddModificationForms(form, sites, i + 1, placed + 1, maxNoModifs, maxNoDynModifs, forms);
                // Undoing the placement restores the form for the next sibling; the recorded forms
                // are clones and keep their contents.
                form[_position] = null;
            }
        }

        private static IEnumerable<int> GetSites(string sequence, Modification modification)
        {
            // A terminal modification yields at most one slot, 0 or Length+1, when its AminoAcid
            // is 'X' or equals the end residue.
            if (modification.NTerm || modification.CTerm)
            {
                var _residue = modification.NTerm ? sequence[0] : sequence[sequence.Length - 1];
                if (modification.AminoAcid == 'X' || modification.AminoAcid == _residue)
                    yield return modification.NTerm ? 0 : sequence.Length + 1;
                yield break;
            }
            for (int i = 0; i < sequence.Length; i++)
            {
                // Residue i of the string maps to slot i+1, leaving slot 0 for the N-terminus.
                if (sequence[i] == modification.AminoAcid) yield return i + 1;
            }
        }

        private Result SearchSpectrum(Spectrum spectrum, List<(double Mass, Peptide Peptide)> candidates)
        {
            var _precursor = spectrum.Precursor;
            var _matches = new PrecursorResults();
            // Scores has a single entry keyed by the precursor m/z, holding every kept match of
            // this spectrum.
            var _result = new Result
            {
                SpectrumId = spectrum.SpectrumId,
                Scores = new Dictionary<double, PrecursorResults> { { _precursor.MOverZ, _matches } }
            };

            var _proton = ChemicalUtils.Chemicals["p"].MonoMass;
            // The m/z bounds become neutral masses by removing one proton and multiplying by the
            // charge: m/z 500.5 at charge 2 centres on (500.5 − 1.00728) × 2 ≈ 998.985. A charge
            // of 0 gives both bounds 0, so no candidate falls in the window.
            var _lowestMass = (_ms1Tolerance.CalculateLowerBound(_precursor.MOverZ) - _proton) * _precursor.Charge;
            var _highestMass = (_ms1Tolerance.CalculateUpperBound(_precursor.MOverZ) - _proton) * _precursor.Charge;
            // This is the first candidate at or above the lower bound; TakeWhile then stops at the
            // first one above the upper bound.
            var _first = FindFirstAtLeast(candidates.Count, i => candidates[i].Mass >= _lowestMass);
            var _inWindow = candidates.Skip(_first).TakeWhile(c => c.Mass <= _highestMass).Select(c => c.Peptide).ToList();
            // The count is recorded even when no candidate ends up scored.
            _matches.NumberOfPeptideCandidates = _inWindow.Count;
            if (_inWindow.Count == 0) return _result;

            var _processed = spectrum.CloneForSS();
            SpectrumProcessor2.RemovePrecursor(_processed, _maxNumberNeutralLossModifications, _maxNumberNeutralLoss,
                _modifications.ToArray(), _useMonoisotopicMass, _ms2Tolerance);
            if (_performDeisotoping) SpectrumProcessor2.DeisotopeSpectrum(_processed);
            // This return also guards the _mz[0] and last-index reads below.
            if (_processed.Masses.Count == 0) return _result;

            // The rank of each peak by intensity within its 100 m/z window: a peak is kept at peak
            // depth d when its rank is at most d.
            var _mz = _processed.Masses.ToArray();
            var _depth = new int[_mz.Length];
            // Windows are integer parts of m/z divided by 100, so 499.9 and 500.1 fall in
            // different windows; rank 1 is the most intense peak of its window.
            foreach (var _window in Enumerable.Range(0, _mz.Length).GroupBy(i => (int)(_mz[i] / 100)))
            {
                var _rank = 1;
                // OrderByDescending is stable, so peaks of equal intensity are ranked in index
                // order.
                foreach (var i in _window.OrderByDescending(i => _processed.Peaks[ChemicalUtils.GetMassIndex(_mz[i])]))
                    _depth[i] = _rank++;
            }
            // Returns the lowest depth among peaks strictly inside the ion's tolerance, or
            // int.MaxValue when there is none, which no depth counts as matched; the binary search
            // and the stop at _upper need _mz in ascending order.
            int matchDepth(double ion)
            {
                var _lower = _ms2Tolerance.CalculateLowerBound(ion);
                var _upper = _ms2Tolerance.CalculateUpperBound(ion);
                var _best = int.MaxValue;
                for (int i = FindFirstAtLeast(_mz.Length, j => _mz[j] > _lower); i < _mz.Length && _mz[i] < _upper; i++)
                    _best = Math.Min(_best, _depth[i]);
                return _best;
            }
            // GetScore scales this width by depth / 100 into the chance of a random hit per ion: a
            // width of 0.04 at depth 10 gives p = 0.004.
            var _windowWidth = _ms2Tolerance.CalculateUpperBound(_precursor.MOverZ) - _ms2Tolerance.CalculateLowerBound(_precursor.MOverZ);

            foreach (var _candidate in _inWindow)
            {
                double[] _ions = null;
                IonWithNL[] _ionsWithNL = null;
                // The lowest and highest remaining peak m/z are passed along with the charge and
                // ion settings.
                _candidate.CalculateIons(ref _ions, ref _ionsWithNL, _candidate.Sequence, _precursor.Charge,
                    _candidate.Modifications, _maxNumberNeutralLoss, _maxNumberNeutralLossModifications,
                    _instrumentSetting, _mz[0], _mz[_mz.Length - 1], _useMonoisotopicMass, _maxAllowedChargeState);
                // Plain ions count at their own depth; an ion with neutral losses counts at the
                // lowest depth of its main m/z and its loss m/z, so it counts once however many
                // variants hit.
                var _ionDepths = _ions.Select(matchDepth)
                    .Concat(_ionsWithNL.Select(ion => ion.Prepend(ion.Mz).Min(matchDepth))).ToArray();
                var _score = GetScore(_ionDepths, _windowWidth);
                // A score of 1 comes from no hits or p at least 1, and NaN also fails both tests,
                // so none of these are stored.
                if (!(_score > 0 && _score < 1)) continue;

                // The match gets newly built ProteinReference objects, so changes to its
                // references do not reach the candidate shared by all spectra.
                var _match = _candidate.CopyWith(_candidate.ProteinReferences.Select(r =>
                    new ProteinReference { Accession = r.Accession, IsDecoy = r.IsDecoy }).ToList());
                _match.Precursor = _precursor;
                _match.IonsNoNL = _ions;
                _match.IonsWithNL = _ionsWithNL;
                // Peptides with equal scores share one entry, so maxRank limits distinct scores,
                // not peptides; once the count exceeds it, the entry at the last index is removed.
                if (!_matches.TryGetValue(_score, out var _peptides))
                    _matches.Add(_score, _peptides = new List<Peptide>());
                _peptides.Add(_match);
                if (_matches.Count > _maxRank) _matches.RemoveAt(_matches.Count - 1);
            }
            return _result;
        }

        /// <summary>
        /// The smallest, over the peak depths, probability of matching at least as many ions by
        /// chance; ionDepths holds the lowest depth at which each ion has a peak.
        /// </summary>
        private double GetScore(int[] ionDepths, double windowWidth)
        {
            var _best = 1.0;
            // Each depth from _minPeakDepth to _maxPeakDepth is tried and the smallest tail wins;
            // an empty range leaves 1, so the candidate is dropped.
            for (int d = _minPeakDepth; d <= _maxPeakDepth; d++)
            {
                var _matched = ionDepths.Count(depth => depth <= d);
                _best = Math.Min(_best, GetBinomialTail(ionDepths.Length, _matched, d * windowWidth / 100));
            }
            return _best;
        }

        /// <summary>
        /// The sum over k = n..N of C(N, k) p^k (1 - p)^(N - k).
        /// </summary>
        private static double GetBinomialTail(int total, int matched, double p)
        {
            // No hits gives 1 at once; p of 1 or more is treated the same way, which also keeps
            // Math.Log(1 - p) defined below.
            if (matched == 0 || p >= 1) return 1;
            // The first term C(N, n) p^n (1 − p)^(N − n) is built in logs so that a large binomial
            // coefficient cannot overflow; the loop adds log C(N, n) as the sum of log((N − i) /
            // (i + 1)).
            var _logTerm = matched * Math.Log(p) + (total - matched) * Math.Log(1 - p);
            for (int i = 0; i < matched; i++)
                _logTerm += Math.Log((double)(total - i) / (i + 1));
            var _term = Math.Exp(_logTerm);
            var _sum = 0.0;
            for (int k = matched; k <= total; k++)
            {
                _sum += _term;
                // Each term follows from the one before by (N − k) / (k + 1) · p / (1 − p): N = 3,
                // n = 1, p = 0.5 gives 0.375, 0.375 and 0.125, for a sum of 0.875.
                _term *= (double)(total - k) / (k + 1) * p / (1 - p);
            }
            return _sum;
        }

        /// <summary>
        /// The first index in 0..count for which the ascending condition holds.
        /// </summary>
        private static int FindFirstAtLeast(int count, Func<int, bool> condition)
        {
            int _low = 0, _high = count;
            // Binary search over a condition that is false and then true along the range; it
            // returns count when the condition never holds, and with masses 100, 200, 300 and a
            // lower bound of 250 it returns 2.
            while (_low < _high)
            {
                var _middle = (_low + _high) / 2;
                if (condition(_middle)) _high = _middle;
                else _low = _middle + 1;
            }
            return _low;
        }

        private void SendMessage(string message)
        {
            // With no subscriber the null-conditional call does nothing; handlers run on the
            // thread that sends, which here is never a parallel worker.
            MessageNotificationEvent?.Invoke(this, new MessageEventArgs(message, false));
        }
    }
}
