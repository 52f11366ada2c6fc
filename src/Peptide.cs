using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MSAmanda.Utils;

namespace MSAmanda.Core
{
    /// <summary>
    /// A peptide match. Modifications has Sequence.Length + 2 entries: index 0 the N-terminus,
    /// index i residue i (1-based), index Length + 1 the C-terminus; null is unmodified.
    /// </summary>
    public class Peptide
    {
        public string Sequence
        {
            get;
            set;
        }

        public int MissedCleavages
        {
            get;
            set;
        }

        public Modification[] Modifications
        {
            get;
            set;
        }

        /// <summary>
        /// The spectrum precursor the peptide was matched at.
        /// </summary>
        public Precursor Precursor
        {
            get;
            set;
        }

        public int MSAmandaRank
        {
            get;
            set;
        }

        public List<ProteinReference> ProteinReferences
        {
            get;
            set;
        }

        public double[] IonsNoNL
        {
            get;
            set;
        }

        public IonWithNL[] IonsWithNL
        {
            get;
            set;
        }

        /// <summary>
        /// Fills ions with the fragment m/z in minMz..maxMz that have no neutral-loss variant and
        /// ionsWithNL with those that have; fragment charges run from 1 to the precursor charge less
        /// one, at most maxAllowedChargeState (e.g. "+2").
        /// </summary>
        public void CalculateIons(ref double[] ions, ref IonWithNL[] ionsWithNL, string sequence, int charge,
            Modification[] modifications, int maxNumberNeutralLoss, int maxNumberNeutralLossModifications,
            InstrumentSetting setting, double minMz, double maxMz, bool useMonoisotopicMass,
            string maxAllowedChargeState)
        {
            double mass(string chemical) => ChemicalUtils.Chemicals[chemical].Mass(useMonoisotopicMass);
            var _proton = ChemicalUtils.Chemicals["p"].MonoMass;
            var _water = ChemicalUtils.WaterMass(useMonoisotopicMass);
            var _ammonia = ChemicalUtils.AmmoniaMass(useMonoisotopicMass);
            var _carbonMonoxide = mass("C") + mass("O");
            var _noLoss = new List<double>();
            var _withLoss = new List<IonWithNL>();
            var _maxCharge = Math.Max(1, Math.Min(charge - 1, int.Parse(maxAllowedChargeState.Trim(' ', '+'))));

            void addIon(double mz, int z, List<double> modificationLosses)
            {
                if (mz < minMz || mz > maxMz) return;
                var _ion = new IonWithNL { Mz = mz };
                for (int k = 1; k <= maxNumberNeutralLoss; k++)
                {
                    if (setting.UseWaterLosses) _ion.Add(mz - k * _water / z);
                    if (setting.UseAmmoniaLosses) _ion.Add(mz - k * _ammonia / z);
                }
                var _loss = 0.0;
                for (int j = 0; j < Math.Min(maxNumberNeutralLossModifications, modificationLosses.Count); j++)
                {
                    _loss += modificationLosses[j];
                    _ion.Add(mz - _loss / z);
                }
                _ion.RemoveAll(variant => variant < minMz);
                if (_ion.Count > 0) _withLoss.Add(_ion);
                else _noLoss.Add(mz);
            }

            double modificationMass(int index) =>
                modifications[index] == null ? 0 : modifications[index].Mass(useMonoisotopicMass);
            List<double> neutralLosses(int from, int to) => Enumerable.Range(from, to - from + 1)
                .Where(index => modifications[index] != null && modifications[index].NeutralLoss != 0)
                .Select(index => modifications[index].NeutralLoss).ToList();

            var _total = GetResidueMass(sequence, modifications, useMonoisotopicMass);
            var _prefix = modificationMass(0);
            for (int i = 1; i < sequence.Length; i++)
            {
                _prefix += ChemicalUtils.AminoAcids[sequence[i - 1]].Mass(useMonoisotopicMass) + modificationMass(i);
                var _suffix = _total - _prefix;
                var _prefixLosses = neutralLosses(0, i);
                var _suffixLosses = neutralLosses(i + 1, sequence.Length + 1);
                for (int z = 1; z <= _maxCharge; z++)
                {
                    var _b = (_prefix + z * _proton) / z;
                    var _y = (_suffix + _water + z * _proton) / z;
                    if (setting.UseAIons) addIon(_b - _carbonMonoxide / z, z, _prefixLosses);
                    if (setting.UseBIons) addIon(_b, z, _prefixLosses);
                    if (setting.UseCIons) addIon(_b + _ammonia / z, z, _prefixLosses);
                    if (setting.UseXIons) addIon(_y + (_carbonMonoxide - 2 * mass("H")) / z, z, _suffixLosses);
                    if (setting.UseYIons) addIon(_y, z, _suffixLosses);
                    if (setting.UseZIons) addIon(_y - (_ammonia - mass("H")) / z, z, _suffixLosses);
                }
            }

            ions = _noLoss.ToArray();
            ionsWithNL = _withLoss.ToArray();
        }

        /// <summary>
        /// The mass of the residues and modifications, without the water of the termini.
        /// </summary>
        internal static double GetResidueMass(string sequence, Modification[] modifications, bool useMonoisotopicMass)
        {
            var _mass = modifications.Where(m => m != null).Sum(m => m.Mass(useMonoisotopicMass));
            foreach (var _residue in sequence)
                _mass += ChemicalUtils.AminoAcids[_residue].Mass(useMonoisotopicMass);
            return _mass;
        }

        /// <summary>
        /// The first peptide of the list with the same sequence and the same modification (by
        /// Title) at every index; null when there is none.
        /// </summary>
        public static Peptide FindEquivalent(List<Peptide> list, Peptide peptide)
        {
            return list.FirstOrDefault(other => other.Sequence == peptide.Sequence
                && other.Modifications.Select(m => m?.Title).SequenceEqual(peptide.Modifications.Select(m => m?.Title)));
        }

        public void MergeProteinReferencesFrom(Peptide other)
        {
            foreach (var _reference in other.ProteinReferences)
            {
                if (!ProteinReferences.Any(r => r.Accession == _reference.Accession
                    && r.IsDecoy == _reference.IsDecoy && r.FileName == _reference.FileName))
                    ProteinReferences.Add(_reference);
            }
        }

        public void FinalizeProteinReferensies(string fastaFileName)
        {
            foreach (var _reference in ProteinReferences)
                _reference.FileName = fastaFileName;
        }

        public bool HasTargetMatches()
        {
            return ProteinReferences.Any(r => !r.IsDecoy);
        }

        /// <summary>
        /// Moves the decoy references into a copy of this peptide, their FileName mapped from the
        /// target file to its decoy file; null when there are none.
        /// </summary>
        public Peptide DecomposeDecoyMatches(Dictionary<string, string> targetToDecoy)
        {
            var _decoys = ProteinReferences.Where(r => r.IsDecoy).ToList();
            if (_decoys.Count == 0) return null;

            ProteinReferences.RemoveAll(r => r.IsDecoy);
            foreach (var _reference in _decoys)
                _reference.FileName = targetToDecoy[_reference.FileName];
            return CopyWith(_decoys);
        }

        /// <summary>
        /// A copy of this peptide with the given references.
        /// </summary>
        internal Peptide CopyWith(List<ProteinReference> references)
        {
            return new Peptide
            {
                Sequence = Sequence,
                MissedCleavages = MissedCleavages,
                Modifications = Modifications,
                Precursor = Precursor,
                MSAmandaRank = MSAmandaRank,
                ProteinReferences = references,
                IonsNoNL = IonsNoNL,
                IonsWithNL = IonsWithNL
            };
        }

        /// <summary>
        /// The sequence with each modification's title after its residue, terminal ones in brackets.
        /// </summary>
        public override string ToString()
        {
            var _text = new StringBuilder();
            for (int i = 0; i < Modifications.Length; i++)
            {
                if (i > 0 && i <= Sequence.Length) _text.Append(Sequence[i - 1]);
                if (Modifications[i] == null) continue;
                var _terminal = i == 0 || i == Sequence.Length + 1;
                _text.Append(_terminal ? "[" : "(").Append(Modifications[i].Title).Append(_terminal ? "]" : ")");
            }
            return _text.ToString();
        }
    }
}
