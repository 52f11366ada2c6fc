/*
 * Works out a residue's monoisotopic and average masses once, at construction, from its atom
 * counts and the element masses in ChemicalUtils.Chemicals; Mass only picks one of the two.
 */
namespace MSAmanda.Utils
{
    /// <summary>
    /// A residue, its masses worked out from its elemental composition.
    /// </summary>
    public class AminoAcid
    {
        private readonly double _monoMass;
        private readonly double _avgMass;

        public AminoAcid(int carbon, int hydrogen, int nitrogen, int oxygen, int sulfur)
        {
            var _counts = new[] { carbon, hydrogen, nitrogen, oxygen, sulfur };
            var _elements = new[] { "C", "H", "N", "O", "S" };
            for (int i = 0; i < _counts.Length; i++)
            {
                // Each element adds its count times its mass, so glycine (2, 3, 1, 1, 0) adds up
                // two C, three H, one N and one O.
                _monoMass += _counts[i] * ChemicalUtils.Chemicals[_elements[i]].MonoMass;
                _avgMass += _counts[i] * ChemicalUtils.Chemicals[_elements[i]].AvgMass;
            }
        }

        public double Mass(bool useMonoisotopicMass)
        {
            return useMonoisotopicMass ? _monoMass : _avgMass;
        }
    }
}
