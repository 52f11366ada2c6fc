using System.Collections.Generic;

namespace MSAmanda.Core
{
    public class Enzyme
    {
        /// <summary>
        /// Cuts after (or, with cleavesAfter false, before) a residue of cleavageSites, unless the
        /// next (or previous) residue is one of restrictions; trypsin is ("Trypsin", "KR", "P", true).
        /// </summary>
        public Enzyme(string name, string cleavageSites, string restrictions, bool cleavesAfter)
        {
            Name = name;
            CleavageSites = cleavageSites;
            Restrictions = restrictions;
            CleavesAfter = cleavesAfter;
        }

        public string Name
        {
            get;
        }

        public string CleavageSites
        {
            get;
        }

        public string Restrictions
        {
            get;
        }

        public bool CleavesAfter
        {
            get;
        }

        /// <summary>
        /// The peptides of a protein with up to missedCleavages missed cleavages and a length in
        /// minLength..maxLength, with their number of missed cleavages.
        /// </summary>
        internal IEnumerable<(string Sequence, int MissedCleavages)> Digest(string protein, int missedCleavages,
            int minLength, int maxLength)
        {
            var _cuts = new List<int> { 0 };
            for (int i = 1; i < protein.Length; i++)
            {
                var _cut = CleavesAfter
                    ? CleavageSites.Contains(protein[i - 1]) && !Restrictions.Contains(protein[i])
                    : CleavageSites.Contains(protein[i]) && !Restrictions.Contains(protein[i - 1]);
                if (_cut) _cuts.Add(i);
            }
            _cuts.Add(protein.Length);

            for (int start = 0; start < _cuts.Count - 1; start++)
            {
                for (int missed = 0; missed <= missedCleavages && start + missed + 1 < _cuts.Count; missed++)
                {
                    var _length = _cuts[start + missed + 1] - _cuts[start];
                    if (_length >= minLength && _length <= maxLength)
                        yield return (protein.Substring(_cuts[start], _length), missed);
                }
            }
        }
    }
}
