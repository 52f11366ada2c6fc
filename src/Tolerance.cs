/*
 * A symmetric m/z window. Its half-width is value parts per million of the m/z for PPM, or value
 * itself otherwise. For example, 10 ppm at 1000 gives 999.99 to 1000.01.
 */
namespace MSAmanda.Core
{
    public class Tolerance
    {
        private readonly double _value;
        private readonly MassUnit _unit;

        public Tolerance(double value, MassUnit unit)
        {
            _value = value;
            _unit = unit;
        }

        public double CalculateLowerBound(double mz)
        {
            return mz - Width(mz);
        }

        public double CalculateUpperBound(double mz)
        {
            return mz + Width(mz);
        }

        private double Width(double mz)
        {
            return _unit == MassUnit.PPM ? mz * _value / 1e6 : _value;
        }
    }
}
