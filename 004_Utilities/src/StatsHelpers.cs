/*
 * Order-statistic helpers for lists of doubles; null or empty input gives 0, or minSigma as the
 * sigma.
 */
namespace Utilities;

public static class StatsHelpers
{
    public static double Median(IList<double> xs)
    {
        if (xs == null || xs.Count == 0) return 0;
        var arr = xs.OrderBy(v => v).ToArray();
        // Even counts take the upper middle: [1,2,3,4] gives 3.
        return arr[arr.Length / 2];
    }

    public static double Quantile(IList<double> xs, double q)
    {
        if (xs == null || xs.Count == 0) return 0;
        var arr = xs.OrderBy(v => v).ToArray();
        // Linear interpolation: q=0.5 on [10,20,30,40] gives idx 1.5, so 20 + 0.5*10 = 25.
        var idx = (arr.Length - 1) * q;
        var a = (int)Math.Floor(idx);
        var frac = idx - a;
        return arr[a] + (a + 1 < arr.Length ? (arr[a + 1] - arr[a]) * frac : 0);
    }

    // 1.4826 * MAD is a robust stand-in for sigma under normality
    public static (double center, double sigma) RobustCenterAndSigma(IList<double> xs, double minSigma)
    {
        if (xs == null || xs.Count == 0) return (0, minSigma);

        var med = Median(xs);
        var mad = Median(xs.Select(v => Math.Abs(v - med)).ToList());

        var robustSigma = 1.4826 *mad;

        // minSigma sets a floor, so identical values give minSigma, not 0.
        var sigma = Math.Max(minSigma, robustSigma);
        return (med, sigma);
    }
}
