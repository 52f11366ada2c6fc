/*
 * Searches a batch of MS2 spectra against each configured FASTA database and builds a peptide
 * match collection for each spectrum. PerformSearch first drops repeated spectrum IDs. It then
 * runs one search round per database through IdentifyPeptides and FinalizeResults, and combines
 * the per-database lists with MergeResultsForAllFastaFiles. When a second search is enabled, each
 * spectrum is cleaned of the fragment peaks explained by its best first-round peptide, expanded
 * into one copy per candidate MS1 precursor and charge, and searched again. Each spectrum's
 * results then pass through precursor restriction, rank assignment, target/decoy separation and
 * null filling, in that order, before the hit counts are sent through MessageNotificationEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MSAmanda.Utils;
using System.Collections.Concurrent;

namespace MSAmanda.Core
{
    /// <summary>
    /// Holds search settings only; each PerformSearch call builds new result dictionaries.
    /// Throughout, lower internal scores are treated as better, which matches
    /// InternalScore2MSAmandaScore mapping them to larger reported scores.
    /// </summary>
    public class MSAmandaEngine
    {
        private readonly string _amandaDbDirectory;
        private readonly string _nodeScratchDirectory;
        private readonly double _useCoresPercentage;
        private readonly int _maxNumberProteins;
        /// <summary>
        /// Searched in list order. Each entry adds one result list per round, and its target and
        /// decoy paths form the mapping used to split out decoy matches.
        /// </summary>
        private readonly List<FastaDBFile> _fastaToSearch;
        private readonly InstrumentSetting _instrumentSetting;
        private readonly Enzyme _myEnzyme;
        private readonly bool _useDecoySearch;
        private readonly Tolerance _ms1Tolerance;
        private readonly Tolerance _ms2Tolerance;
        private readonly List<Modification> _myModifs;
        private readonly int _missedCleavages;
        /// <summary>
        /// Number of score positions kept per precursor, both when trimming one database's results
        /// and when merging the results of several databases.
        /// </summary>
        private readonly int _maxRank;
        private readonly bool _performDeisotoping;
        private readonly int _maxNoModifs;
        private readonly int _maxNoDynModifs;
        private readonly int _maxNumberModSites;
        private readonly int _maxNumberNeutralLoss;
        private readonly int _maxNumberNeutralLossModifications;
        private readonly int _minimumPepLength;
        private readonly int _maximumPepLength;
        /// <summary>
        /// When set, a target peptide is dropped if an equivalent peptide sits at the same score
        /// among the decoy matches of the same precursor.
        /// </summary>
        private readonly bool _skipTargetMatchIfPresentInDecoyDatabase;
        private readonly bool _performSecondSearch;
        /// <summary>
        /// Number of second-search precursor m/z entries kept per spectrum after sorting them by
        /// best score; entries tied with the last kept score are kept as well.
        /// </summary>
        private readonly int _maxMultiplePrec;
        private readonly bool _keepY1Ion;
        private readonly bool _removeWaterLosses;
        private readonly bool _removeAmmoniaLosses;
        /// <summary>
        /// When set, a second-search candidate whose m/z is within 0.0001 of the spectrum's own
        /// precursor and whose charge matches it is not generated.
        /// </summary>
        private readonly bool _excludeFirstPrecursor;
        /// <summary>
        /// Both thresholds use the reported score scale from InternalScore2MSAmandaScore. A best
        /// match below _amandaScoreThresholdSecondSearch leaves the cleaned spectrum unchanged, and
        /// only a match at or above _amandaScoreThresholdPeakRemoval removes fragment peaks.
        /// </summary>
        private readonly double _amandaScoreThresholdPeakRemoval;
        private readonly double _amandaScoreThresholdSecondSearch;
        private readonly bool _allowUseBestDecoyMatchForSpectrumCleaningofSS;
        private readonly bool _useMonoisotopicMass;
        private readonly string _maxAllowedChargeState;
        /// <summary>
        /// Selects the log message format; only this mode includes the decoy hit counts.
        /// </summary>
        private readonly bool _isPDVersion;
        private readonly int _minPeakDepth;
        private readonly int _maxPeakDepth;
        /// <summary>
        /// Inclusive charge range for second-search candidates: index 0 holds the start and index 1
        /// the end. The constructor overwrites the initializer values.
        /// </summary>
        private readonly int[] _ssChargeStatesStartEnd = new int[] { 2, 3 };

        /// <summary>
        /// Stores the settings as given, except that the peptide length bounds and the peak depth
        /// bounds are put in order: a reversed pair such as minimum 20 and maximum 6 is stored as 6
        /// and 20. The second-search charge bounds are stored without such a swap, and the FASTA
        /// and modification lists are kept by reference.
        /// </summary>
        public MSAmandaEngine(string AmandaDBDirectory, string NodeScratchDirectory, double UseCoresPercentage,
            int maxNumberProteins, List<FastaDBFile> fastaToSearch, InstrumentSetting InstrumentSetting,
            Enzyme myEnzyme, bool UseDecoySearch, Tolerance ms1Tolerance, Tolerance ms2Tolerance,
            List<Modification> myModifs, int MissedCleavages = 2, int MaxRank = 5, bool PerformDeisotoping = true,
            int MaxNoModifs = 3, int MaxNoDynModifs = 4, int MaxNumberModSites = 6, int MaxNumberNeutralLoss = 1,
            int MaxNumberNeutralLossModifications = 2, int MinimumPepLength = 6, int MaximumPepLength = 20,
            bool SkipTargetMatchIfPresentInDecoyDatabase = false, bool PerformSecondSearch = false, 
            int MaxMultiplePrec = 5, bool KeepY1Ion = true, bool RemoveWaterLosses = true, 
            bool RemoveAmmoniaLosses = true, bool ExcludeFirstPrecursor = true, 
            double AmandaScoreThresholdPeakRemoval = 0.0, double AmandaScoreThresholdSecondSearch = 0.0, 
            int ssChargeStatesStart = 2, int ssChargeStatesEnd = 3, 
            bool AllowUseBestDecoyMatchForSpectrumCleaningofSS = false, bool UseMonoisotopicMass = true,
            string MaxAllowedChargeState = "+2", int MinPeakDepth = 1, int MaxPeakDepth = 10, bool isPDVersion = true)
        {
            _amandaDbDirectory = AmandaDBDirectory;
            _nodeScratchDirectory = NodeScratchDirectory;
            _useCoresPercentage = UseCoresPercentage;
            _maxNumberProteins = maxNumberProteins;
            _fastaToSearch = fastaToSearch;
            _instrumentSetting = InstrumentSetting;
            _myEnzyme = myEnzyme;
            _useDecoySearch = UseDecoySearch;
            _ms1Tolerance = ms1Tolerance;
            _ms2Tolerance = ms2Tolerance;
            _myModifs = myModifs;
            _missedCleavages = MissedCleavages;
            _maxRank = MaxRank;
            _performDeisotoping = PerformDeisotoping;
            _maxNoModifs = MaxNoModifs;
            _maxNoDynModifs = MaxNoDynModifs;
            _maxNumberModSites = MaxNumberModSites;
            _maxNumberNeutralLoss = MaxNumberNeutralLoss;
            _maxNumberNeutralLossModifications = MaxNumberNeutralLossModifications;
            if (MaximumPepLength < MinimumPepLength)
            {
                _minimumPepLength = MaximumPepLength;
                _maximumPepLength = MinimumPepLength;
            }
            else
            {
                _minimumPepLength = MinimumPepLength;
                _maximumPepLength = MaximumPepLength;
            }
            _skipTargetMatchIfPresentInDecoyDatabase = SkipTargetMatchIfPresentInDecoyDatabase;
            _performSecondSearch = PerformSecondSearch;
            _maxMultiplePrec = MaxMultiplePrec;
            _keepY1Ion = KeepY1Ion;
            _removeWaterLosses = RemoveWaterLosses;
            _removeAmmoniaLosses = RemoveAmmoniaLosses;
            _excludeFirstPrecursor = ExcludeFirstPrecursor;
            _amandaScoreThresholdPeakRemoval = AmandaScoreThresholdPeakRemoval;
            _amandaScoreThresholdSecondSearch = AmandaScoreThresholdSecondSearch;
            _ssChargeStatesStartEnd[0] = ssChargeStatesStart;
            _ssChargeStatesStartEnd[1] = ssChargeStatesEnd;
            _allowUseBestDecoyMatchForSpectrumCleaningofSS = AllowUseBestDecoyMatchForSpectrumCleaningofSS;
            _useMonoisotopicMass = UseMonoisotopicMass;
            _maxAllowedChargeState = MaxAllowedChargeState;
            if (MaxPeakDepth < MinPeakDepth)
            {
                _minPeakDepth = MaxPeakDepth;
                _maxPeakDepth = MinPeakDepth;
            }
            else
            {
                _minPeakDepth = MinPeakDepth;
                _maxPeakDepth = MaxPeakDepth;
            }
            _isPDVersion = isPDVersion;
        }

        /// <summary>
        /// Raised for this engine's own messages and for messages forwarded from each per-database
        /// search object.
        /// </summary>
        public event MSAmanda.NotificationEventHandler MessageNotificationEvent;

        /// <summary>
        /// Converts an internal score to the reported scale as -10 times its base-10 logarithm,
        /// with a floor of 1. For example, 0.001 gives 30, while 0.9 gives about 0.46 and so
        /// returns 1. The negated comparison also returns 1 when the logarithm is NaN, as for a
        /// negative input; an input of 0 gives positive infinity.
        /// </summary>
        public static double InternalScore2MSAmandaScore(double score)
        {
            var amandaScore = -10 * Math.Log10(score);
            if (!(amandaScore > 1))
                return 1;
            return amandaScore;
        }

        /// <summary>
        /// Returns one SpectrumMatchesCollection per distinct spectrum ID. An empty input returns
        /// an empty dictionary and sends no log message. Every returned collection has all four
        /// result fields non-null, because FixNullResults runs on each one.
        /// </summary>
        public Dictionary<int, SpectrumMatchesCollection> PerformSearch(List<Spectrum> spectraToSearch)
        {
            ForceGC();

            var searchResults = new Dictionary<int, SpectrumMatchesCollection>();

            if (spectraToSearch.Count > 0)
            {
                // Walks backwards over a copy, so RemoveAt leaves the lower, unvisited indices
                // valid. For a repeated ID, the occurrence nearest the end is kept and the earlier
                // ones are removed from the searched list.
                var spectraMultiplexed = new List<Spectrum>(spectraToSearch);
                for (var _spectrumIndex = spectraMultiplexed.Count - 1; _spectrumIndex >= 0; _spectrumIndex--)
                {
                    if (!searchResults.ContainsKey(spectraMultiplexed[_spectrumIndex].SpectrumId))
                    {
                        var newColl = new SpectrumMatchesCollection
                        {
                            Spectrum = spectraMultiplexed[_spectrumIndex]
                        };
                        searchResults.Add(spectraMultiplexed[_spectrumIndex].SpectrumId, newColl);
                    }
                    else
                    {
                        spectraMultiplexed.RemoveAt(_spectrumIndex);
                    }
                }

                // START FIRST SEARCH
                DateTime _timeStart = DateTime.Now;
                // Receives one result list per FASTA file, in _fastaToSearch order.
                List<List<Result>> matchesForEachFastaFile = new List<List<Result>>();

                PerformSingleSearchRound(matchesForEachFastaFile, false, spectraMultiplexed);

                // CONCATENATE ALL MATCHES FROM ALL FASTA FILES
                var allmatches = MergeResultsForAllFastaFiles(matchesForEachFastaFile);
                // Only the first precursor entry of each merged first-search result is kept. The
                // indexer assumes every returned spectrum ID was among the searched spectra; an
                // unknown ID would throw KeyNotFoundException.
                foreach (var kvp in allmatches)
                {
                    searchResults[kvp.Key].ResultsFirstSearchTarget =
                        kvp.Value.Scores.First().Value;
                }

                if (this._performSecondSearch)
                {
                    // START SECOND SEARCH
                    matchesForEachFastaFile = new List<List<Result>>();

                    // Reads the first-search targets assigned above in order to clean each
                    // spectrum, so it must run after that assignment.
                    RunSecondSearch(matchesForEachFastaFile, searchResults);

                    // CONCATENATE ALL MATCHES FROM ALL FASTA FILES
                    var allmatches2 = MergeResultsForAllFastaFiles(matchesForEachFastaFile);

                    // ASSIGN ALL MATCHES FROM THE SECOND SEARCH
                    foreach (var kvp in allmatches2)
                    {
                        // Keeps the whole m/z-to-results dictionary, one entry per multiplexed
                        // precursor, where the first search kept only one entry.
                        searchResults[kvp.Key].ResultsSecondSearchTarget = kvp.Value.Scores;
                    }
                }


                // Ranks are assigned while target and decoy matches still share their score lists.
                // FixNullResults runs last, so the sums below can read every field without null
                // checks.
                foreach (var _spMatches in searchResults.Values)
                {
                    ApplyRestrictions(_spMatches);
                    AssignMSAmandaRanks(_spMatches);

                    DecomposeDecoyMatches(_spMatches);

                    FixNullResults(_spMatches);
                }

                // COLLECT SOME COUNTS FOR LOGGING
                var nofTargetsFirstSearch = searchResults.Sum(t => t.Value.ResultsFirstSearchTarget.Sum(s => s.Value.Count));
                // Each sum counts peptides across all score groups; the second-search sums also
                // run over every precursor m/z.
                var nofDecoyFirstSearch = searchResults.Sum(t => t.Value.ResultsFirstSearchDecoy.Sum(s => s.Value.Count));
                var nofTargetsSecondSearch = 0;
                var nofDecoySecondSearch = 0;
                if (this._performSecondSearch)
                {
                    nofTargetsSecondSearch =
                        searchResults.Sum(t => t.Value.ResultsSecondSearchTarget.Sum(mz => mz.Value.Sum(s => s.Value.Count)));
                    nofDecoySecondSearch =
                        searchResults.Sum(t => t.Value.ResultsSecondSearchDecoy.Sum(mz => mz.Value.Sum(s => s.Value.Count)));
                }
                var _elapsedSinceAmanda = DateTime.Now - _timeStart;

                // The elapsed time covers the search rounds and the post-processing, but not the
                // initial garbage collection.
                if (this._performSecondSearch)
                {
                    if (this._isPDVersion)
                    {
                        this.SendAndLogMessage($"Scored {nofTargetsFirstSearch}/{nofTargetsSecondSearch} peptide " +
                            $"hits and {nofDecoyFirstSearch}/{nofDecoySecondSearch} decoy peptide hits in first/" +
                            $"second searches in {_elapsedSinceAmanda.TotalSeconds:F2} sec");
                    }
                    else
                    {
                        this.SendAndLogMessage($"Scored {nofTargetsFirstSearch}/{nofTargetsSecondSearch} peptide " +
                            $"hits in first/second searches in {_elapsedSinceAmanda.TotalSeconds:F2} sec");
                    }
                }
                else
                {
                    if (this._isPDVersion)
                    {
                        this.SendAndLogMessage($"Scored {nofTargetsFirstSearch} peptide hits and " +
                            $"{nofDecoyFirstSearch} decoy peptide hits in " +
                            $"{_elapsedSinceAmanda.TotalSeconds:F2} sec");
                    }
                    else
                    {
                        this.SendAndLogMessage($"Scored {nofTargetsFirstSearch} peptide hits in " +
                            $"{_elapsedSinceAmanda.TotalSeconds:F2} sec");
                    }
                }
            }

            return searchResults;
        }


        /// <summary>
        /// Searches the databases one after another. The flag second only changes the log text and
        /// how FinalizeResults merges repeated spectrum IDs.
        /// </summary>
        private void PerformSingleSearchRound(List<List<Result>> matchesForEachFastaFile, bool second,
            List<Spectrum> spectraMultiplexed)
        {
            foreach (var fasta in _fastaToSearch)
            {
                List<Result> _matches =
                    IdentifyPeptides(spectraMultiplexed, _myEnzyme, fasta, second);

                matchesForEachFastaFile.Add(_matches);
            }
        }

        private List<Result> IdentifyPeptides(List<Spectrum> spectraMultiplexed,
            Enzyme enz, FastaDBFile fastaDB, bool second)
        {
            // A new search object is built for each database and round from this engine's
            // settings, and its messages are forwarded through OnNewMessage.
            MSAmanda _search = new MSAmanda(fastaDB, _amandaDbDirectory, _nodeScratchDirectory,
                enz, _missedCleavages, spectraMultiplexed, _useDecoySearch, _maxRank,
                _useCoresPercentage, _myModifs, _ms1Tolerance, _ms2Tolerance,
                _maxNumberProteins, _performDeisotoping, _maxNumberNeutralLoss,
                _maxNumberNeutralLossModifications, _maxMultiplePrec, _maxNumberModSites,
                _minimumPepLength, _maximumPepLength, _maxNoModifs, _maxNoDynModifs,
                _instrumentSetting, this._useMonoisotopicMass, this._maxAllowedChargeState,
                this._minPeakDepth, this._maxPeakDepth);
            _search.MessageNotificationEvent += this.OnNewMessage;
                
            this.SendAndLogMessage(second ? 
                "Identifying Second Peptides" 
                : "Identifying Peptides");

            var _searchResults =
                _search.Search2
                    (out var successful);

            // A failed search yields an empty list, so that database adds no matches to the merge.
            if (successful)
            {
                // resort, cut off, and remove targets with scores of 0 and 1
                return FinalizeResults(_searchResults, fastaDB.FastaTarget.FullPath, second);
            }
            else
            {
                return new List<Result>();
            }
        }

        /// <summary>
        /// Trims each precursor's scores, fills in missing candidate counts, drops results without
        /// precursor entries, and stamps each remaining peptide with the target FASTA path. The
        /// score dictionaries are edited in place, so the input results change as well as being
        /// filtered.
        /// </summary>
        private List<Result> FinalizeResults(List<Result> searchResults, string fastaFileName, bool second)
        {
            var ret = new List<Result>(searchResults.Count);
            foreach (var res in searchResults)
            {
                foreach (var pres in res.Scores)
                {
                    // Keys are copied to an array so entries can be removed while walking from
                    // last to first. Positions from _maxRank on are removed, then any other score
                    // outside the open range (0, 1). For example, with _maxRank 5 and seven keys,
                    // positions 5 and 6 go, and a score of 1 at position 2 also goes, leaving
                    // four.
                    var _keys = pres.Value.Keys.ToArray();
                    var _len = _keys.Length;
                    while (--_len >= 0)
                    {
                        var _score = _keys[_len];
                        if (_len >= _maxRank)
                            pres.Value.Remove(_score);
                        else if (_score <= 0 || _score >= 1)
                            pres.Value.Remove(_score);
                    }

                    // A zero count is replaced by the number of peptides left after trimming, so
                    // the removed peptides are not counted.
                    if (pres.Value.NumberOfPeptideCandidates == 0)
                        pres.Value.NumberOfPeptideCandidates =
                            pres.Value.Sum(peps => peps.Value.Count);
                }
            }

            // In the second round one spectrum ID can appear in several results, one per
            // multiplexed precursor. They are merged here, and for a repeated precursor m/z the
            // first entry with matches wins.
            if (second)
            {
                // Results are grouped by spectrum ID, keeping the order in which they arrive,
                // which decides which entry for a repeated m/z is met first.
                var grouped = searchResults.GroupBy(r => r.SpectrumId);
                foreach (var grResults in grouped)
                {
                    Result _mergedRes = new Result { SpectrumId = grResults.Key, Scores = new Dictionary<double, PrecursorResults>() };
                    foreach (Result grResult in grResults)
                    {
                        foreach (var presult in grResult.Scores)
                        {
                            if (!_mergedRes.Scores.TryGetValue(presult.Key, out var _kept) || !_kept.Any())
                                _mergedRes.Scores[presult.Key] = presult.Value;
                        }
                    }

                    if (_mergedRes.Scores.Any())
                        ret.Add(_mergedRes);
                }
            }
            else
            {
                // Keeps results with at least one precursor entry. An entry whose score groups
                // were all removed above still counts as present here.
                ret.AddRange(searchResults.Where(r => r.Scores.Any()));
            }

            foreach (var spMatch in ret)
            {
                foreach (var pResults in spMatch.Scores.Values)
                {
                    foreach (var pepID in pResults.Values)
                    {
                        foreach (var pep in pepID)
                        {
                            // Each peptide gets the target FASTA path, which is the same path used
                            // as key in the target-to-decoy mapping built in
                            // DecomposeDecoyMatches.
                            pep.FinalizeProteinReferensies(fastaFileName);
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Merges per-database results by spectrum ID. The first Result seen for an ID becomes the
        /// merged object and is changed in place by later databases. A new precursor m/z is taken
        /// as it is. For a shared m/z, the candidate counts are added, new scores are inserted
        /// within the _maxRank limit, and peptides at an equal score are combined with their
        /// equivalents.
        /// </summary>
        private Dictionary<int, Result> MergeResultsForAllFastaFiles(
            List<List<Result>> matchesForAllFastaFiles)
        {
            Dictionary<int, Result> ret = new Dictionary<int, Result>();

            foreach (List<Result> _matchesPeptides in matchesForAllFastaFiles)
            {
                for (var i = 0; i < _matchesPeptides.Count; i++)
                {
                    Result _processResult = _matchesPeptides[i];

                    if (!ret.TryGetValue(_processResult.SpectrumId, out var _mergeResults))
                    {
                        ret.Add(_processResult.SpectrumId, _processResult);
                    }
                    else
                    {
                        foreach (var matchForPMZ in _processResult.Scores)
                        {
                            if (!_mergeResults.Scores.TryGetValue(matchForPMZ.Key, out var _mergedForPMZ))
                            {
                                _mergeResults.Scores.Add(matchForPMZ.Key, matchForPMZ.Value);
                            }
                            else
                            {
                                _mergedForPMZ.NumberOfPeptideCandidates += matchForPMZ.Value.NumberOfPeptideCandidates;
                                foreach (var _matchForScore in matchForPMZ.Value)
                                {
                                    if (!_mergedForPMZ.TryGetValue(_matchForScore.Key, out var _mergedPeptides))
                                    {
                                        // A new score is skipped when the list is already full and
                                        // the new score is larger than the last key. For example,
                                        // with keys {0.01, 0.05} enumerated in that order and
                                        // _maxRank 2, a score of 0.08 is skipped. A score of 0.03
                                        // is added, and the trim below then removes the last key.
                                        if (_mergedForPMZ.Count >= _maxRank && _mergedForPMZ.Last().Key < _matchForScore.Key) continue;
                                        _mergedForPMZ.Add(_matchForScore.Key, _matchForScore.Value);
                                        // Trims the list while it holds more than _maxRank entries,
                                        // so after a merge it holds at most _maxRank scores.
                                        while (_mergedForPMZ.Count > _maxRank)
                                            _mergedForPMZ.Remove(_mergedForPMZ.Last().Key);
                                    }
                                    else
                                    {
                                        Peptide _keep = null;
                                        foreach (var _processThisPep in _matchForScore.Value)
                                        {
                                            // A peptide with an equivalent already at this score
                                            // hands its protein references to that equivalent
                                            // instead of being added twice. Any other peptide is
                                            // appended to the list.
                                            _keep = Peptide.FindEquivalent(_mergedPeptides, _processThisPep);
                                            if (_keep != null)
                                            {
                                                _keep.MergeProteinReferencesFrom(_processThisPep);
                                            }
                                            else
                                            {
                                                _mergedPeptides.Add(_processThisPep);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return ret;
        }


        /// <summary>
        /// The caller passes a new, empty list, which the extraction round fills with one result
        /// list per database.
        /// </summary>
        private void RunSecondSearch(List<List<Result>> matchesForEachFastaFile, Dictionary<int, SpectrumMatchesCollection> resultsCollection)
        {
            ExtractSpectraAndRunSingleSearchRound(matchesForEachFastaFile, resultsCollection);
        }

        /// <summary>
        /// Builds the cleaned, multiplexed spectra in parallel, then searches all of them in one
        /// sequential round.
        /// </summary>
        private void ExtractSpectraAndRunSingleSearchRound(List<List<Result>> matchesForEachFastaFile, Dictionary<int, SpectrumMatchesCollection> resultsCollection)
        {
            var spectraMultiplexedBag = new ConcurrentBag<List<Spectrum>>();

            // Uses three quarters of the logical processors, rounded up: 8 processors give 6, and
            // 1 processor still gives 1.
            var po = new ParallelOptions { MaxDegreeOfParallelism = Convert.ToInt32(Math.Ceiling(Environment.ProcessorCount * 0.75)) };
            // Each iteration writes only to its own spectrum's collection entry, through the
            // cleaned-spectrum cache, and puts its candidates into a ConcurrentBag. The dictionary
            // is only read here, never resized.
            Parallel.ForEach(resultsCollection.Keys, po, _currentId =>
                {
                    Spectrum _cleanedSpectrum = GetCleanedSpectrum(resultsCollection, _currentId);
                    // Null is returned only when doPrepareCleanedSpectrum finds no collection
                    // entry for the ID.
                    if (_cleanedSpectrum != null)
                    {
                        var _precursorsPeaks = resultsCollection[_currentId].Spectrum.PrecursorsPeaks;
                        spectraMultiplexedBag.Add(ExtractSpectraForSpectrum(_cleanedSpectrum, _precursorsPeaks));
                    }
                });
            // The order of a ConcurrentBag is not fixed, so the flattened spectrum order can
            // differ between runs; the results are later keyed by spectrum ID and m/z.
            List<Spectrum> _spectraMultiplexed = spectraMultiplexedBag.SelectMany(x => x).ToList();

            PerformSingleSearchRound(matchesForEachFastaFile, true, _spectraMultiplexed);
        }


        /// <summary>
        /// Turns the MS1 peaks around one spectrum into second-search candidates. Each candidate is
        /// a copy of the cleaned spectrum with one alternative precursor m/z and charge.
        /// </summary>
        private List<Spectrum> ExtractSpectraForSpectrum(Spectrum spectrum,
            List<AMassCentroid> ms1Peaks)
        {
            List<Spectrum> ret = new List<Spectrum>();
            var _ms1Peaks = GetC12Peaks(ms1Peaks);
            // Peaks are first reduced to one monoisotopic peak per isotope cluster. Only lists of
            // more than four peaks are then thinned to the intensities at or above the median.
            if (_ms1Peaks.Count > 4)
            {
                _ms1Peaks = GetPeaksAboveMedian(_ms1Peaks);
            }
            // The last argument below is the list count minus the index of the peak's intensity in
            // this sorted list. If the list is ascending, the strongest of five peaks sits at
            // index 4 and gets 1. Equal intensities share the index of the first one.
            var _intensities = HelperMethods.GetSortedIntensitiesFromMs1(_ms1Peaks);
            for (int ms1Counter = 0; ms1Counter < _ms1Peaks.Count; ms1Counter++)
            {
                AMassCentroid _mmc = _ms1Peaks[ms1Counter];

                // A peak whose charge lies in the second-search range yields one candidate at that
                // charge. Any other charge yields one candidate per charge in the range, for
                // example charges 2 and 3 with the default range.
                if (HelperMethods.IsBetweenIncludeBounds(_mmc.Charge, _ssChargeStatesStartEnd[0], _ssChargeStatesStartEnd[1]))
                {
                    // With _excludeFirstPrecursor set, a candidate is dropped only when its m/z is
                    // within 0.0001 of the spectrum's precursor and its charge also matches. For
                    // example, a precursor at 500.25 and 2+ drops a 2+ candidate at 500.25005 but
                    // keeps a 3+ one.
                    if (!_excludeFirstPrecursor
                        || Math.Abs(_mmc.Position - spectrum.Precursor.MOverZ) > 0.0001
                        || spectrum.Precursor.Charge != _mmc.Charge)
                        ret.Add(spectrum.CreateMultiplexForSSWithPrecursor(_mmc.Position, _mmc.Charge, this._useMonoisotopicMass, _mmc.Intensity, _intensities.Count - _intensities.IndexOf(_mmc.Intensity)));
                }
                else
                {
                    for (int differentCharge = _ssChargeStatesStartEnd[0]; differentCharge <= _ssChargeStatesStartEnd[1]; differentCharge++)
                    {
                        // The same exclusion check, made for each charge that is tried.
                        if (!_excludeFirstPrecursor
                            || Math.Abs(_mmc.Position - spectrum.Precursor.MOverZ) > 0.0001
                            || spectrum.Precursor.Charge != differentCharge)
                            ret.Add(spectrum.CreateMultiplexForSSWithPrecursor(_mmc.Position, differentCharge, this._useMonoisotopicMass, _mmc.Intensity, _intensities.Count - _intensities.IndexOf(_mmc.Intensity)));
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Keeps the peaks whose intensity is at least the median, so peaks tied with the median
        /// survive. Lists of fewer than two peaks are returned unchanged.
        /// </summary>
        private List<AMassCentroid> GetPeaksAboveMedian(List<AMassCentroid> ms1Peaks)
        {
            if (ms1Peaks.Count < 2) return ms1Peaks;
            var _median = HelperMethods.GetMedian(ms1Peaks);
            List<AMassCentroid> retAboveMedian = new List<AMassCentroid>();
            foreach (AMassCentroid _amc in ms1Peaks)
            {
                if (_amc.Intensity >= _median) retAboveMedian.Add(_amc);
            }
            return retAboveMedian;
        }

        /// <summary>
        /// For each peak not yet claimed by a cluster, gets the isotope cluster and its
        /// monoisotopic peak from IsotopicDistribution, adds that peak once, and marks the other
        /// cluster members so they are not used as seeds. The monoisotopic peak itself is not
        /// marked, so it can start a cluster again; ret.Contains then prevents a duplicate.
        /// </summary>
        private List<AMassCentroid> GetC12Peaks(List<AMassCentroid> ms1Peaks)
        {
            List<AMassCentroid> ret = new List<AMassCentroid>(ms1Peaks.Count);
            List<AMassCentroid> processed = new List<AMassCentroid>(ms1Peaks.Count);
            foreach (AMassCentroid _amc in ms1Peaks)
            {
                if (processed.Contains(_amc)) continue;
                var _masses = IsotopicDistribution.GetIsotopicDistributionMS1(
                    ms1Peaks, _amc, out _, out var _monoisotopic);
                if (!ret.Contains(_monoisotopic)) ret.Add(_monoisotopic);

                if (_masses.Count > 1)
                {
                    foreach (AMassCentroid amass in _masses)
                    {
                        if (!ReferenceEquals(amass, _monoisotopic))
                            processed.Add(amass);
                    }
                }
            }
            return ret;
        }


        /// <summary>
        /// <para>fetches the cleaned spectrum (SC) from the collection.</para>
        /// <para>If there is no cleaned spectrum yet, then cleans it (i.e. removes all fragments of the best-target search result).</para>
        /// </summary>
        private Spectrum GetCleanedSpectrum(Dictionary<int, SpectrumMatchesCollection> resultsCollection, int originalSpectrumID)
        {
            // Cached per spectrum, so repeated calls return the same object instead of cleaning
            // again.
            if (resultsCollection[originalSpectrumID].SpectrumCleanedSS != null)
                return resultsCollection[originalSpectrumID].SpectrumCleanedSS;

            var _spNew = this.doPrepareCleanedSpectrum(resultsCollection, originalSpectrumID);
            resultsCollection[originalSpectrumID].SpectrumCleanedSS = _spNew;
            return _spNew;
        }

        /// <summary>
        /// Returns a copy of the spectrum with the fragment peaks of the best first-search peptide
        /// removed. The copy comes back unprocessed when there is no usable peptide, when its
        /// reported score is below the second-search threshold, or when the score lies between the
        /// two thresholds.
        /// </summary>
        private Spectrum doPrepareCleanedSpectrum(Dictionary<int, SpectrumMatchesCollection> resultsCollection, int originalSpectrumID)
        {
            if (!resultsCollection.TryGetValue(originalSpectrumID, out var matches)) return null;

            var _spNew = matches.Spectrum.CloneForSS();
            var _m = this.GetBestMatchForSpectrumCleaner(matches);
            if (_m == null) return _spNew;

            // The internal score is converted to the reported scale before both thresholds are
            // compared.
            var _score = InternalScore2MSAmandaScore(_m.Value.Key);
            if (_score < this._amandaScoreThresholdSecondSearch) return _spNew;

            var _p = _m.Value.Value;
            if (_score >= this._amandaScoreThresholdPeakRemoval)
            {
                // Takes copies of the peaks and masses before precursor removal and deisotoping.
                // The masses to check are walked from this copy and intensities are read from it,
                // while the processed Peaks decide which indices survive.
                var _originalPeaks = new Dictionary<int, double>(_spNew.Peaks);
                var _origPeakList = new List<double>(_spNew.Masses);
                SpectrumProcessor2.RemovePrecursor(_spNew, this._maxNumberNeutralLossModifications,
                    this._maxNumberNeutralLoss, this._myModifs.ToArray(), this._useMonoisotopicMass, this._ms2Tolerance);
                if (this._performDeisotoping) SpectrumProcessor2.DeisotopeSpectrum(_spNew);
                // When removal of water or ammonia losses is requested, those losses are switched
                // on in a clone of the instrument setting. Ions are recomputed only if that
                // changed a setting; otherwise the peptide's stored ions are reused.
                var _lossInst = this._instrumentSetting.Clone();
                if (this._removeWaterLosses) _lossInst.UseWaterLosses = true;
                if (this._removeAmmoniaLosses) _lossInst.UseAmmoniaLosses = true;
                var _recalculateIons =
                    (_lossInst.UseWaterLosses != this._instrumentSetting.UseWaterLosses ||
                    _lossInst.UseAmmoniaLosses != this._instrumentSetting.UseAmmoniaLosses);

                double[] _ions = null;
                IonWithNL[] _ionsNLs = null;
                if (_recalculateIons)
                    _p.CalculateIons(ref _ions, ref _ionsNLs, _p.Sequence, _p.Precursor.Charge, _p.Modifications,
                        this._maxNumberNeutralLoss, this._maxNumberNeutralLossModifications,
                        _lossInst, 0, 5000, this._useMonoisotopicMass, this._maxAllowedChargeState);
                else
                {
                    _ions = _p.IonsNoNL;
                    _ionsNLs = _p.IonsWithNL;
                }
                List<double> _ionsList = new List<double>(_ions);
                // Neutral-loss ions add their m/z. When loss removal is on, every value each such
                // ion enumerates is added as well.
                if (_ionsNLs != null)
                {
                    _ionsList.AddRange(_ionsNLs.Select((ion) => ion.Mz));
                    if (this._removeAmmoniaLosses || this._removeWaterLosses)
                        _ionsList.AddRange(_ionsNLs.SelectMany(a => a));
                }
                _ionsList.Sort();

                // The theoretical y1 ion is removed from the list so that the observed peak near
                // it is not filtered out. Its m/z is the last residue's mass plus the mono masses
                // of two H, one O and the "p" entry, plus any modifications stored at
                // Sequence.Length and Sequence.Length + 1.
                if (this._keepY1Ion)
                {
                    var _aa = ChemicalUtils.AminoAcids[_p.Sequence[_p.Sequence.Length - 1]];
                    var _mzY1 = _aa.Mass(_useMonoisotopicMass)
                        + (ChemicalUtils.Chemicals["H"].MonoMass * 2)
                        + (ChemicalUtils.Chemicals["O"].MonoMass)
                        + (ChemicalUtils.Chemicals["p"].MonoMass);
                    if (_p.Modifications[_p.Sequence.Length] != null)
                        _mzY1 += _p.Modifications[_p.Sequence.Length].Mass(this._useMonoisotopicMass);
                    if (_p.Modifications[_p.Sequence.Length + 1] != null)
                        _mzY1 += _p.Modifications[_p.Sequence.Length + 1].Mass(this._useMonoisotopicMass);
                    // Candidates must lie strictly inside the tolerance window. With no candidate,
                    // only a debug message is written; a single candidate is removed; with
                    // several, the one closest to the computed m/z is removed.
                    var lowerBound = this._ms2Tolerance.CalculateLowerBound(_mzY1);
                    var upperBound = this._ms2Tolerance.CalculateUpperBound(_mzY1);
                    List<double> _pIonCandidates =
                        _ionsList.Where(i => i > lowerBound
                        && i < upperBound).ToList();

                    if (_pIonCandidates.Count == 0)
                    {
                        DebugLogMessage("could not find y1 ion for Spectrum " + _spNew.SpectrumId);
                    }
                    else if (_pIonCandidates.Count == 1)
                    {
                        _ionsList.Remove(_pIonCandidates.First());
                    }
                    else
                    {
                        // Any candidate closer than 100 can win. On equal distances the earlier
                        // candidate in sorted order is kept, because the comparison is strict.
                        double _precision = 100;
                        double _closestIon = 0;
                        foreach (var candidate in _pIonCandidates)
                        {
                            var _diff = Math.Abs(_mzY1 - candidate);
                            if (_diff < _precision)
                            {
                                _precision = _diff;
                                _closestIon = candidate;
                            }
                        }

                        _ionsList.Remove(_closestIon);
                    }
                }
                
                // FILTER
                Dictionary<int, double> _peaks = new Dictionary<int, double>(_spNew.Peaks.Count);
                SortedSet<double> _detectedIons = new SortedSet<double>();

                // A measured peak is kept only when no theoretical ion lies strictly inside its
                // tolerance window and its mass index still exists after precursor removal and
                // deisotoping. Its intensity is taken from the copy made before processing.
                foreach (var ion in _origPeakList)
                {
                    var lowerBound = this._ms2Tolerance.CalculateLowerBound(ion);
                    var upperBound = this._ms2Tolerance.CalculateUpperBound(ion);
                    if (!_ionsList.Any(i => i > lowerBound
                        && i < upperBound))
                    {
                        int key = ChemicalUtils.GetMassIndex(ion);
                        if (!_spNew.Peaks.ContainsKey(key)) continue;
                        _peaks.Add(key, _originalPeaks[key]);
                        _detectedIons.Add(ion);
                    }
                }

                // Peaks and Masses are replaced together, so both describe the same filtered peak
                // set.
                _spNew.Peaks = _peaks;
                _spNew.Masses = _detectedIons;
            }
            return _spNew;
        }

        /// <summary>
        /// for cleaning the spectrum only the best target hit is used
        /// </summary>
        private KeyValuePair<double, Peptide>? GetBestMatchForSpectrumCleaner(SpectrumMatchesCollection spMatch)
        {
            // The score starts at 1, the worst value FinalizeResults keeps out, but it is returned
            // only once a usable score group is found.
            double usedScore = 1;
            List<Peptide> maxScorePeptide = null;

            if (spMatch.ResultsFirstSearchTarget != null && spMatch.ResultsFirstSearchTarget.Any())
            {
                foreach (var kvp in spMatch.ResultsFirstSearchTarget)
                {
                    // Score groups are walked in enumeration order, and the first group with a
                    // usable peptide wins. With decoy search on, only peptides with target matches
                    // count unless decoy matches are allowed; at this point decoy matches have not
                    // yet been split out.
                    var currPeps = (!this._useDecoySearch || this._allowUseBestDecoyMatchForSpectrumCleaningofSS)
                        ? kvp.Value
                        : kvp.Value.Where(p => p.HasTargetMatches()).ToList();
                    if (currPeps.Count > 0)
                    {
                        usedScore = kvp.Key;
                        maxScorePeptide = currPeps;
                        break;
                    }
                }
            }

            if (maxScorePeptide == null)
                return null;
            if (!maxScorePeptide.Any())
                return null;
            if (1 == maxScorePeptide.Count)
                return new KeyValuePair<double, Peptide>(usedScore, maxScorePeptide.First());

            //select the longest peptides --> more sequence info and i assume it originated less likely from 
            //random hits
            var _best = maxScorePeptide[0];
            // Ties at the best score are broken by longer sequence, then fewer missed cleavages,
            // then the lower result of SequenceComparer.Compare. For example, among A (length 9),
            // B (length 11, one missed cleavage) and C (length 11, none), C is chosen.
            for (int index = 1; index < maxScorePeptide.Count; index++)
            {
                Peptide candidate = maxScorePeptide[index];
                if (candidate.Sequence.Length != _best.Sequence.Length)
                {
                    if (candidate.Sequence.Length > _best.Sequence.Length)
                        _best = candidate;
                    continue;
                }
                else if (candidate.MissedCleavages != _best.MissedCleavages)
                {
                    if (candidate.MissedCleavages < _best.MissedCleavages)
                        _best = candidate;
                }
                else
                {
                    var _less = SequenceComparer.Compare(candidate.Sequence, _best.Sequence);
                    if (_less == 0) continue;

                    if (_less < 0)
                        _best = candidate;
                }
            }

            return new KeyValuePair<double, Peptide>(usedScore, _best);
        }

        /// <summary>
        /// Returns one clone of the centroid per charge in the second-search range, for example two
        /// clones at charges 2 and 3 with the default range.
        /// </summary>
        private List<AMassCentroid> AddSinglePeakWithAllCharges(AMassCentroid massCentroid)
        {
            List<AMassCentroid> ret = new List<AMassCentroid>();
            int startC = this._ssChargeStatesStartEnd[0];
            int endC = this._ssChargeStatesStartEnd[1];
            for (int i = startC; i <= endC; i++)
            {
                ret.Add(massCentroid.Clone(i));
            }
            return ret;
        }

        /// <summary>
        /// Makes the target fields non-null. For the second search, it then keeps only the
        /// best-scoring precursor m/z entries and removes the empty ones.
        /// </summary>
        private void ApplyRestrictions(SpectrumMatchesCollection sp)
        {
            if (sp.ResultsFirstSearchTarget == null) sp.ResultsFirstSearchTarget = new PrecursorResults();
            if (this._performSecondSearch && sp.ResultsSecondSearchTarget == null)
                sp.ResultsSecondSearchTarget = new Dictionary<double, PrecursorResults>();

            if (this._performSecondSearch)
            {
                // Each m/z is scored by its first key, taken as its best score. An entry without
                // scores counts as 1, so it sorts after every score FinalizeResults kept, since
                // those all lie below 1.
                var _scoreByMz =
                    sp.ResultsSecondSearchTarget.Select(kvMZ =>
                    new KeyValuePair<double, double>(kvMZ.Key,
                        kvMZ.Value.Any() ? kvMZ.Value.First().Key : 1)).ToList();
                _scoreByMz.Sort((p1, p2) => p1.Value.CompareTo(p2.Value));
                // Extends the cutoff over ties. For example, with _maxMultiplePrec 2 and sorted
                // scores 0.01, 0.02, 0.02 and 0.05, the index moves from 1 to 2, and only the m/z
                // scoring 0.05 is removed.
                var _index = this._maxMultiplePrec - 1;
                if (_index < _scoreByMz.Count)
                {
                    var _currentScore = _scoreByMz[_index].Value;
                    for (int i = _index + 1; i < _scoreByMz.Count; i++)
                    {
                        if (_scoreByMz[i].Value > _currentScore) break;
                        _index = i;
                    }
                }

                // The clamp covers lists shorter than _maxMultiplePrec, in which case nothing is
                // removed. With no entries the index becomes -1 and the removal loop does not run.
                _index = Math.Min(_index, _scoreByMz.Count - 1);
                for (int i = _index + 1; i < _scoreByMz.Count; i++)
                {
                    sp.ResultsSecondSearchTarget.Remove(_scoreByMz[i].Key);
                }
            }

            if (this._performSecondSearch)
            {
                // Empty entries are removed separately, so an m/z without scores is dropped even
                // when it fell inside the kept count.
                var allEmpty = sp.ResultsSecondSearchTarget.Where(kvMz => !kvMz.Value.Any()).ToArray();
                foreach (var kvp in allEmpty)
                {
                    sp.ResultsSecondSearchTarget.Remove(kvp.Key);
                }
            }
        }

        private void AssignMSAmandaRanks(SpectrumMatchesCollection sp)
        {
            if (sp.ResultsFirstSearchTarget != null)
                this.doAssignMSAmandaRanks(sp.ResultsFirstSearchTarget);

            if (this._performSecondSearch && sp.ResultsSecondSearchTarget != null)
            {
                foreach (var pResults in sp.ResultsSecondSearchTarget.Values)
                {
                    this.doAssignMSAmandaRanks(pResults);
                }
            }
        }

        /// <summary>
        /// Assigns dense ranks by score group in enumeration order, and peptides sharing a score
        /// share a rank. For example, groups 0.01 with [A, B] and 0.02 with [C] give A and B rank 1
        /// and C rank 2.
        /// </summary>
        private void doAssignMSAmandaRanks(PrecursorResults pResults)
        {
            var _rank = 1;
            foreach (var _peptides in pResults.Values)
            {
                foreach (var peptide in _peptides)
                {
                    peptide.MSAmandaRank = _rank;
                }

                _rank += 1;
            }
        }

        /// <summary>
        /// Splits each score group. Each peptide's non-null DecomposeDecoyMatches result goes into
        /// the decoy group at the same score, and a target peptide left without protein references
        /// is removed. Score groups emptied of targets are removed, and the decoy side copies the
        /// candidate count.
        /// </summary>
        private void doDecomposeDecoyMatches(PrecursorResults fromTarget, Dictionary<string, string> TargetToDecoyMapper,
            bool isFS, out PrecursorResults toDecoy)
        {
            toDecoy = new PrecursorResults { NumberOfPeptideCandidates = fromTarget.NumberOfPeptideCandidates };
            var allScoresTarget = fromTarget.Keys.ToArray();
            foreach (var scoreTarget in allScoresTarget)
            {
                var peps = fromTarget[scoreTarget];
                var _toDecoys = new List<Peptide>();

                // Walking backwards keeps the remaining indices valid for RemoveAt; as a result,
                // the decoy list is built in reverse order.
                var len = peps.Count;
                while (--len >= 0)
                {
                    var pep = peps[len];
                    var _tempPep = pep.DecomposeDecoyMatches(TargetToDecoyMapper);
                    if (_tempPep != null) _toDecoys.Add(_tempPep);

                    if (!pep.ProteinReferences.Any())
                        peps.RemoveAt(len);
                }

                if (_toDecoys.Any()) toDecoy.Add(scoreTarget, _toDecoys);
                if (!peps.Any())
                    fromTarget.Remove(scoreTarget);
            }
        }

        /// <summary>
        /// Writes one tab-separated row per peptide with -10 log10 of its score, tagged FS or SS.
        /// Unlike InternalScore2MSAmandaScore, the value has no floor of 1. Both target fields must
        /// be non-null.
        /// </summary>
        private void WritePeptidesInLog(SpectrumMatchesCollection sp)
        {
            if (sp.ResultsFirstSearchTarget.Any())
            {
                var scores = sp.ResultsFirstSearchTarget.Keys.ToArray();
                foreach (var scoreTarget in scores)
                {
                    var pepList = sp.ResultsFirstSearchTarget[scoreTarget];
                    var len = pepList.Count;
                    while (--len >= 0)
                    {
                        var peptide = pepList[len];
                        var _row = peptide.ToString() + "\t" + "score" + "\t" + (-10 * Math.Log10(scoreTarget));
                        _row += "\t" + "FS" + "\t";
                        this.SendAndLogMessage(_row);
                    }
                }
            }

            if (sp.ResultsSecondSearchTarget.Any())
            {
                var matchesForPMZ = sp.ResultsSecondSearchTarget;
                foreach (var kvMz in matchesForPMZ)
                {
                    var _scores = kvMz.Value;
                    var scores = _scores.Keys.ToArray();
                    foreach (var scoreTarget in scores)
                    {
                        var pepList = _scores[scoreTarget];
                        var len = pepList.Count;
                        while (--len >= 0)
                        {
                            var peptide = pepList[len];
                            var _row = peptide.ToString() + "\t" + "score" + "\t" + (-10 * Math.Log10(scoreTarget));
                            _row += "\t" + "SS" + "\t";
                            this.SendAndLogMessage(_row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns early without decoy search, leaving both decoy fields as they are;
        /// FixNullResults fills them afterwards.
        /// </summary>
        private void DecomposeDecoyMatches(SpectrumMatchesCollection sp)
        {
            if (!this._useDecoySearch) return;

            // Maps each target FASTA path to its decoy path; for a repeated target path, the first
            // entry's decoy path is used.
            Dictionary<string, string> _targetToDecoyFastaFilesMapper = new Dictionary<string, string>();
            foreach (var fastaDBFile in _fastaToSearch)
            {
                if (!_targetToDecoyFastaFilesMapper.ContainsKey(fastaDBFile.FastaTarget.FullPath))
                    _targetToDecoyFastaFilesMapper.Add(fastaDBFile.FastaTarget.FullPath, fastaDBFile.FastaDecoy.FullPath);
            }

            if (sp.ResultsFirstSearchTarget.Any())
            {
                this.doDecomposeDecoyMatches(sp.ResultsFirstSearchTarget, _targetToDecoyFastaFilesMapper, true, out var decoys);
                sp.ResultsFirstSearchDecoy = decoys;
            }

            // Without first-search targets, the decoy field is only made non-null, and any value
            // already there is kept.
            if (sp.ResultsFirstSearchDecoy == null)
                sp.ResultsFirstSearchDecoy = new PrecursorResults();

            if (this._performSecondSearch)
            {
                Dictionary<double, PrecursorResults> allDecoyMatches = new Dictionary<double, PrecursorResults>();
                var allkeys = sp.ResultsSecondSearchTarget.Keys.ToArray();
                foreach (var mz in allkeys) 
                {
                    var prTargets = sp.ResultsSecondSearchTarget[mz];
                    // An m/z whose targets all turned out to be decoys loses its target entry but
                    // keeps its decoy entry.
                    this.doDecomposeDecoyMatches(prTargets, _targetToDecoyFastaFilesMapper, false, 
                        out var decoys);
                    if(decoys.Any())
                        allDecoyMatches.Add(mz, decoys);

                    if (!prTargets.Any()) sp.ResultsSecondSearchTarget.Remove(mz);
                }

                sp.ResultsSecondSearchDecoy = allDecoyMatches;
            }

            if (sp.ResultsSecondSearchDecoy == null)
                sp.ResultsSecondSearchDecoy = new Dictionary<double, PrecursorResults>();

            // Runs after decomposition because it compares targets against the decoy groups just
            // built. Score groups emptied here are removed inside
            // doSkipTargetMatchIfPresentInDecoyDatabase, and emptied second-search m/z entries are
            // removed below.
            if (this._skipTargetMatchIfPresentInDecoyDatabase)
            {
                // for FS
                doSkipTargetMatchIfPresentInDecoyDatabase(sp.ResultsFirstSearchTarget, sp.ResultsFirstSearchDecoy);

                if (this._performSecondSearch)
                {
                    // for SS
                    HashSet<double> _mz = new HashSet<double>(sp.ResultsSecondSearchTarget.Keys);
                    // Only an m/z present on both sides can have overlapping peptides.
                    _mz.IntersectWith(sp.ResultsSecondSearchDecoy.Keys);
                    foreach (var currentMZ in _mz)
                    {
                        doSkipTargetMatchIfPresentInDecoyDatabase(sp.ResultsSecondSearchTarget[currentMZ], sp.ResultsSecondSearchDecoy[currentMZ]);

                        if (!sp.ResultsSecondSearchTarget[currentMZ].Any())
                            sp.ResultsSecondSearchTarget.Remove(currentMZ);
                    }
                }
            }
        }

        /// <summary>
        /// Makes all four result fields non-null, so the logging sums in PerformSearch and other
        /// readers can enumerate them without checks.
        /// </summary>
        private void FixNullResults(SpectrumMatchesCollection sp)
        {
            if (sp.ResultsFirstSearchTarget == null)
                sp.ResultsFirstSearchTarget = new PrecursorResults();

            if (sp.ResultsFirstSearchDecoy == null)
                sp.ResultsFirstSearchDecoy = new PrecursorResults();

            if (sp.ResultsSecondSearchDecoy == null)
                sp.ResultsSecondSearchDecoy = new Dictionary<double, PrecursorResults>();

            if (sp.ResultsSecondSearchTarget == null)
                sp.ResultsSecondSearchTarget = new Dictionary<double, PrecursorResults>();
        }

        /// <summary>
        /// For each score present on both sides, removes the target peptides that have an
        /// equivalent decoy peptide at that score, and drops the score once no target is left.
        /// Peptides at different scores are never compared.
        /// </summary>
        private static void doSkipTargetMatchIfPresentInDecoyDatabase(PrecursorResults prTargets, PrecursorResults prDecoys)
        {
            HashSet<double> scores = new HashSet<double>(prTargets.Keys);
            scores.IntersectWith(prDecoys.Keys);
            foreach (double cScoreIntersect in scores)
            {
                List<Peptide> targetPeptides = prTargets[cScoreIntersect];
                List<Peptide> decoyPeptides = prDecoys[cScoreIntersect];

                var len = targetPeptides.Count;
                while (--len >= 0)
                {
                    Peptide cPepTarget = targetPeptides[len];
                    if (Peptide.FindEquivalent(decoyPeptides, cPepTarget) != null)
                    {
                        targetPeptides.RemoveAt(len);
                    }
                }

                if (targetPeptides.Count == 0)
                {
                    prTargets.Remove(cScoreIntersect);
                }
            }
        }
        /// <summary>
        /// Differs from SendAndLogMessage only by the true flag passed to MessageEventArgs.
        /// </summary>
        private void DebugLogMessage(string message)
        {
            var eMessage = new MessageEventArgs(message, true);
            OnNewMessage(this, eMessage);
        }

        private void SendAndLogMessage(string message)
        {
            var eMessage = new MessageEventArgs(message,false);
            OnNewMessage(this, eMessage);
        }

        /// <summary>
        /// Also serves as the handler attached to each search object, so forwarded messages keep
        /// that object as their sender. Nothing is raised when no handler is attached.
        /// </summary>
        private void OnNewMessage(object sender, MessageEventArgs e)
        {
            if (this.MessageNotificationEvent != null)
            {
                this.MessageNotificationEvent(sender, e);
            }
        }
        /// <summary>
        /// Called at the start of PerformSearch, before any search objects are created.
        /// </summary>
        private void ForceGC()
        {
            //collect all generations of memory
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            //wait for finalizers to run
            GC.WaitForPendingFinalizers();
            //collect all generations of memory again for anything that was finalized
            //this cleans up after the finalizers
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }
    }
}
