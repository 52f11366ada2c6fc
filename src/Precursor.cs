/*
 * Mutable precursor record holding its m/z, charge, intensity and rank.
 * CreateMultiplexForSSWithPrecursor sets all four for a co-isolated precursor.
 */
namespace MSAmanda.Core
{
    public class Precursor
    {
        public double MOverZ
        {
            get;
            set;
        }

        public int Charge
        {
            get;
            set;
        }

        public double Intensity
        {
            get;
            set;
        }

        public int Rank
        {
            get;
            set;
        }
    }
}
