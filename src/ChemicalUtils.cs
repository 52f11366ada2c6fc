/*
 * Holds the element and residue mass tables and the small mass helpers the search uses. AminoAcid
 * instances read the element table while they are built, the water and ammonia masses are summed
 * from it, and GetMassIndex turns an m/z into the integer key of Spectrum.Peaks. The residue table
 * has to be built after the element table; static field initializers run in textual order, and
 * this field order gives that.
 */
using System;
using System.Collections.Generic;

namespace MSAmanda.Utils
{
    public static class ChemicalUtils
    {
        /// <summary>
        /// The "p" entry has the same value in both columns, and MSAmanda reads it as the proton
        /// mass when it turns a precursor m/z into a neutral mass.
        /// </summary>
        public static readonly Dictionary<string, Chemical> Chemicals = new Dictionary<string, Chemical>
        {
            { "H", new Chemical(1.00782503207, 1.00794) },
            { "C", new Chemical(12.0, 12.0107) },
            { "N", new Chemical(14.0030740048, 14.0067) },
            { "O", new Chemical(15.99491461956, 15.9994) },
            { "S", new Chemical(31.97207100, 32.065) },
            { "p", new Chemical(1.007276466812, 1.007276466812) }
        };

        /// <summary>
        /// The 20 standard residues by their elemental composition (C, H, N, O, S).
        /// </summary>
        public static readonly Dictionary<char, AminoAcid> AminoAcids = new Dictionary<char, AminoAcid>
        {
            { 'G', new AminoAcid(2, 3, 1, 1, 0) },
            { 'A', new AminoAcid(3, 5, 1, 1, 0) },
            { 'S', new AminoAcid(3, 5, 1, 2, 0) },
            { 'P', new AminoAcid(5, 7, 1, 1, 0) },
            { 'V', new AminoAcid(5, 9, 1, 1, 0) },
            { 'T', new AminoAcid(4, 7, 1, 2, 0) },
            { 'C', new AminoAcid(3, 5, 1, 1, 1) },
            { 'L', new AminoAcid(6, 11, 1, 1, 0) },
            { 'I', new AminoAcid(6, 11, 1, 1, 0) },
            { 'N', new AminoAcid(4, 6, 2, 2, 0) },
            { 'D', new AminoAcid(4, 5, 1, 3, 0) },
            { 'Q', new AminoAcid(5, 8, 2, 2, 0) },
            { 'K', new AminoAcid(6, 12, 2, 1, 0) },
            { 'E', new AminoAcid(5, 7, 1, 3, 0) },
            { 'M', new AminoAcid(5, 9, 1, 1, 1) },
            { 'H', new AminoAcid(6, 7, 3, 1, 0) },
            { 'F', new AminoAcid(9, 9, 1, 1, 0) },
            { 'R', new AminoAcid(6, 12, 4, 1, 0) },
            { 'Y', new AminoAcid(9, 9, 1, 2, 0) },
            { 'W', new AminoAcid(11, 10, 2, 1, 0) }
        };

        internal static double WaterMass(bool useMonoisotopicMass)
        {
            // Two hydrogens plus one oxygen, both of the chosen mass kind.
            return 2 * Chemicals["H"].Mass(useMonoisotopicMass) + Chemicals["O"].Mass(useMonoisotopicMass);
        }

        internal static double AmmoniaMass(bool useMonoisotopicMass)
        {
            return Chemicals["N"].Mass(useMonoisotopicMass) + 3 * Chemicals["H"].Mass(useMonoisotopicMass);
        }

        /// <summary>
        /// The key of an m/z in <c>Spectrum.Peaks</c>.
        /// </summary>
        public static int GetMassIndex(double mz)
        {
            // Five decimal places are kept, so 500.123456 and 500.123464 both map to 50012346 and
            // share one Peaks entry.
            return (int)Math.Round(mz * 100000);
        }
    }
}
