using System.Collections.Generic;
using System.Linq;
using MSAmanda.Core;

namespace MSAmanda.Utils
{
    public static class HelperMethods
    {
        /// <summary>
        /// The intensities of the peaks, sorted ascending.
        /// </summary>
        public static List<double> GetSortedIntensitiesFromMs1(List<AMassCentroid> peaks)
        {
            return peaks.Select(p => p.Intensity).OrderBy(i => i).ToList();
        }

        /// <summary>
        /// The median intensity; for an even count the mean of the two middle ones.
        /// </summary>
        public static double GetMedian(List<AMassCentroid> peaks)
        {
            var _sorted = GetSortedIntensitiesFromMs1(peaks);
            var _middle = _sorted.Count / 2;
            return _sorted.Count % 2 == 1 ? _sorted[_middle] : (_sorted[_middle - 1] + _sorted[_middle]) / 2;
        }

        public static bool IsBetweenIncludeBounds(int value, int lower, int upper)
        {
            return value >= lower && value <= upper;
        }
    }
}
