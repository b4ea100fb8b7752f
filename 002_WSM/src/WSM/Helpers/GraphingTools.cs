
/*
 * Reduces raw utilisation samples to a smaller set for charting. Samples are grouped by calendar
 * day, and the lowest and highest CPU and memory readings of each day are picked and tagged with
 * their type and extremum. The picks from all days are then merged into one series.
 */
namespace WSM.Helpers
{
    public static class GraphingTools
    {
        public static List<AggregatedUtilisationData> AggregateStatData(List<Stat> dataPoints)
        {
            List<AggregatedUtilisationData> returnData = new List<AggregatedUtilisationData>();

            var groupedBy24Hours = dataPoints.GroupBy(d => d.Updatetime.Date);
            int maxCountToExtract = 20; // Defined how big a sample we take out of the day by selecting minimums, and maximums.
            foreach (var group in groupedBy24Hours)
            {
                // A day with fewer samples than the cap uses all of them, which keeps the indexes
                // below in range; a 5-sample day gives 5 CPU minima and 5 maxima, so each sample
                // appears in both.
                int count = maxCountToExtract;
                if (group.Count() < maxCountToExtract)
                {
                    count = group.Count();
                }
                var cpuMinimums = group.OrderBy(g => g.ProcessorInUse).ToList();
                var cpuMaximums = group.OrderByDescending(g => g.ProcessorInUse).ToList();

                for (int i = 0; i < count; i++)
                {
                    returnData.Add(new AggregatedUtilisationData { Date = group.Key, Timestamp = cpuMinimums[i].Updatetime, Utilization = cpuMinimums[i].ProcessorInUse, Type = "CPU", Extremum = "Min" });
                    returnData.Add(new AggregatedUtilisationData { Date = group.Key, Timestamp = cpuMaximums[i].Updatetime, Utilization = cpuMaximums[i].ProcessorInUse, Type = "CPU", Extremum = "Max" });
                }

                // Memory uses the same cap, so a full day adds 80 entries and a 5-sample day adds
                // 20.
                var ramMinimums = group.OrderBy(g => g.MemoryInUse).ToList();
                var ramMaxima = group.OrderByDescending(g => g.MemoryInUse).ToList();

                for (int i = 0; i < count; i++)
                {
                    returnData.Add(new AggregatedUtilisationData { Date = group.Key, Timestamp = ramMinimums[i].Updatetime, Utilization = ramMinimums[i].MemoryInUse, Type = "Memory", Extremum = "Min" });
                    returnData.Add(new AggregatedUtilisationData { Date = group.Key, Timestamp = ramMaxima[i].Updatetime, Utilization = ramMaxima[i].MemoryInUse, Type = "Memory", Extremum = "Max" });
                }
            }

            // The list is ordered by timestamp across all days and types; an empty input gives an
            // empty list.
            return returnData.OrderBy(a => a.Timestamp).ToList();
        }
    }
}
