/*
 * Linear-interpolation percentile with percentile given as a fraction such as 0.95, not 95; an
 * empty sequence gives null. For 10, 20, 30, 40 at 0.5 the position is 1.5, halfway between 20 and
 * 30, giving 25.
 */
namespace Models.WorkspaceAdvisor
{
    public static class MetricStatisticsExtensions
    {
        public static double? Percentile(this IEnumerable<double> values, double percentile)
        {
            var sorted = values
                .OrderBy(x => x)
                .ToArray();

            if (sorted.Length == 0)
            {
                return null;
            }

            var position = (sorted.Length - 1) * percentile;
            var lowerIndex = (int)Math.Floor(position);
            var upperIndex = (int)Math.Ceiling(position);

            if (lowerIndex == upperIndex)
            {
                return sorted[lowerIndex];
            }

            var fraction = position - lowerIndex;

            return sorted[lowerIndex] * (1d - fraction) + sorted[upperIndex] * fraction;
        }
    }
}
