namespace MSAmanda.Core
{
    /// <summary>
    /// A fixed or variable modification of AminoAcid; a terminal one sits on the peptide's N- or
    /// C-terminus when that terminal residue is AminoAcid, or any residue for 'X'.
    /// </summary>
    public class Modification
    {
        private readonly double _monoMass;
        private readonly double _avgMass;

        public Modification(string title, char aminoAcid, double monoMass, double avgMass, bool isFixed,
            bool nTerm = false, bool cTerm = false, double neutralLoss = 0)
        {
            Title = title;
            AminoAcid = aminoAcid;
            _monoMass = monoMass;
            _avgMass = avgMass;
            Fixed = isFixed;
            NTerm = nTerm;
            CTerm = cTerm;
            NeutralLoss = neutralLoss;
        }

        public string Title
        {
            get;
        }

        public char AminoAcid
        {
            get;
        }

        public bool Fixed
        {
            get;
        }

        public bool NTerm
        {
            get;
        }

        public bool CTerm
        {
            get;
        }

        public double NeutralLoss
        {
            get;
        }

        public double Mass(bool useMonoisotopicMass)
        {
            return useMonoisotopicMass ? _monoMass : _avgMass;
        }
    }
}
