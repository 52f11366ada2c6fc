/*
 * Holds two masses fixed at construction and returns one of them, as chosen by the
 * useMonoisotopicMass flag.
 */
namespace MSAmanda.Utils
{
    public class Chemical
    {
        public Chemical(double monoMass, double avgMass)
        {
            MonoMass = monoMass;
            AvgMass = avgMass;
        }

        public double MonoMass
        {
            get;
        }

        public double AvgMass
        {
            get;
        }

        public double Mass(bool useMonoisotopicMass)
        {
            return useMonoisotopicMass ? MonoMass : AvgMass;
        }
    }
}
