/*
 * Orders strings by ordinal character codes, without any culture rules.
 */
namespace MSAmanda.Utils
{
    public static class SequenceComparer
    {
        public static int Compare(string first, string second)
        {
            return string.CompareOrdinal(first, second);
        }
    }
}
