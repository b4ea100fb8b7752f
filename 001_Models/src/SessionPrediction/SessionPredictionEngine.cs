/*
 * Forecasts seven daily session counts from a chronological list of daily peaks. PredictNextWeek
 * combines weekday averages over the last 30 days, averages of consecutive seven-entry blocks and
 * the mean week-over-week ratio. It scales each weekday average by the last block relative to the
 * mean of all blocks, then by the trend.
 */
namespace Models.SessionPrediction
{
    public class SessionPredictionEngine
    {
        private readonly List<SessionCount> _dailySessions;

        public SessionPredictionEngine(List<SessionCount> dailySessions)
        {
            _dailySessions = dailySessions;
        }

        public List<SessionCount> PredictNextWeek()
        {
            List<int> weeklyAverages = GetWeeklyAverages();
            int[] dailyAverages = GetDailyAverages();

            // With no complete seven-entry block, this and the mean below both fall back to 1, so
            // the scaling ratio is 1.
            int lastWeekAverage = weeklyAverages.DefaultIfEmpty(1).Last();

            List<SessionCount> prediction = [];
            // (8 − DayOfWeek) % 7 gives the days until Monday: Wednesday gives 5 and Sunday gives
            // 1, while Monday gives 0, so today is used.
            DateTime nextStart = DateTime.Today.AddDays((8 - (int)DateTime.Today.DayOfWeek) % 7);
            double trendFactor = CalculateTrendFactor();

            for (int i = 0; i < 7; i++)
            {
                // Example: weekday average 10, last block 12, block mean 8 and trend 1.1 give
                // 10*12/8*1.1 = 16.5, which is truncated to 16.
                int predicted = (int)(dailyAverages[i] * lastWeekAverage / weeklyAverages.DefaultIfEmpty(1).Average() * trendFactor);
                prediction.Add(new SessionCount { Date = nextStart.AddDays(i), Count = predicted });
            }

            return prediction;
        }

        private List<int> GetWeeklyAverages()
        {
            List<int> averages = [];
            for (int i = 0; i < _dailySessions.Count; i += 7)
            {
                List<int> weekSessions = [.. _dailySessions.Skip(i).Take(7).Select(s => s.Count)];
                // Blocks follow list order, not weekdays, and a trailing block shorter than seven
                // is dropped.
                if (weekSessions.Count == 7)
                    averages.Add((int)weekSessions.Average());
            }
            return averages;
        }

        private int[] GetDailyAverages()
        {
            List<SessionCount> last30Days = [.. _dailySessions.Where(x => x.Date > DateTime.Today.AddDays(-30))];
            int[] result = new int[7];

            for (int day = 0; day < 7; day++)
            {
                List<int> daySessions = [.. last30Days
                    .Where(s => ((int)s.Date.DayOfWeek == 0 ? 6 : (int)s.Date.DayOfWeek - 1) == day)
                    .Select(s => s.Count)];
                // A weekday with no entries averages to 0.
                result[day] = (int)daySessions.DefaultIfEmpty().Average();
            }

            return result;
        }

        private double CalculateTrendFactor()
        {
            List<int> weeklyAverages = GetWeeklyAverages();
            if (weeklyAverages.Count < 2) return 1.0;

            double trendSum = 0;
            int count = 0;
            for (int i = 1; i < weeklyAverages.Count; i++)
            {
                double prevWeek = weeklyAverages[i - 1];
                double currentWeek = weeklyAverages[i];
                // Ratios are skipped where the previous block averaged 0; blocks 10, 12 and 6 give
                // (1.2 + 0.5) / 2 = 0.85.
                if (prevWeek > 0)
                {
                    double weekTrend = currentWeek / prevWeek;
                    trendSum += weekTrend;
                    count++;
                }
            }

            return count > 0 ? trendSum / count : 1.0;
        }
    }
}
