/*
 * Names the two units a Tolerance width can be given in.
 */
namespace MSAmanda.Core
{
    public enum MassUnit
    {
        PPM,
        DA
    }
}
