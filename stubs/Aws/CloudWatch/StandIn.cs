// AWS stand-in for CloudWatch: the raw data points a region holds per metric, and statistics, metric data, metric lists and widget images computed from them.
using System.Globalization;
using System.Text.Json;
using Amazon.CloudWatch.Model;

namespace AwsStandIn
{
    /// <summary>One metric (namespace, name, exact dimension set) and its raw samples.</summary>
    public class MetricSeries
    {
        public string Namespace { get; set; }
        public string MetricName { get; set; }
        public List<Dimension> Dimensions { get; set; } = new();
        public string Unit { get; set; }
        public List<MetricPoint> Points { get; set; } = new();
    }

    public class MetricPoint
    {
        public DateTime Timestamp { get; set; }
        public double Value { get; set; }
    }

    public partial class RegionState
    {
        public List<MetricSeries> Metrics { get; set; } = new();
    }
}

namespace Amazon.CloudWatch
{
    using AwsStandIn;

    /// <summary>
    /// CloudWatch rules: a metric matches only when namespace, name and the whole dimension set
    /// match; samples from StartTime (inclusive) to EndTime (exclusive) are grouped in Period buckets
    /// aligned to multiples of Period since the Unix epoch, and each bucket with samples gives one
    /// data point with the statistics asked for.
    /// </summary>
    internal static class StandIn
    {
        private static Exception Invalid(string message) => StandInErrors.Make<InvalidParameterValueException>(message, "InvalidParameterValue");
        private static Exception Missing(string name) => StandInErrors.Make<MissingRequiredParameterException>($"The parameter {name} is required.", "MissingParameter");
        private static Exception Combination(string message) => StandInErrors.Make<InvalidParameterCombinationException>(message, "InvalidParameterCombination");

        private static DateTime Utc(DateTime t) => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);

        private static bool SameDimensions(List<Dimension> a, List<Dimension> b)
        {
            a ??= new List<Dimension>();
            b ??= new List<Dimension>();
            if (a.Count != b.Count) return false;
            return a.All(x => b.Any(y => y.Name == x.Name && y.Value == x.Value));
        }

        private static IEnumerable<MetricSeries> Find(RegionState r, string ns, string name, List<Dimension> dims, string unit) =>
            r.Metrics.Where(m => m.Namespace == ns && m.MetricName == name && SameDimensions(m.Dimensions, dims) &&
                                 (string.IsNullOrEmpty(unit) || string.Equals(m.Unit ?? "None", unit, StringComparison.OrdinalIgnoreCase)));

        private static void CheckPeriod(int? period)
        {
            if (period == null) throw Missing("Period");
            var p = period.Value;
            if (p <= 0 || p < 60 && p != 1 && p != 5 && p != 10 && p != 30 || p >= 60 && p % 60 != 0)
                throw Invalid($"The parameter Period must be 1, 5, 10, 30 or a multiple of 60; {p} is not valid.");
        }

        /// <summary>Samples of the matching series grouped into aligned buckets, ascending.</summary>
        internal static SortedDictionary<DateTime, List<double>> Buckets(IEnumerable<MetricSeries> series, DateTime start, DateTime end, int period)
        {
            var buckets = new SortedDictionary<DateTime, List<double>>();
            var s = Utc(start);
            var e = Utc(end);
            foreach (var point in series.SelectMany(m => m.Points))
            {
                var t = Utc(point.Timestamp);
                if (t < s || t >= e) continue;
                var seconds = new DateTimeOffset(t).ToUnixTimeSeconds();
                var key = DateTimeOffset.FromUnixTimeSeconds(seconds - seconds % period).UtcDateTime;
                if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<double>();
                list.Add(point.Value);
            }
            return buckets;
        }

        /// <summary>Average, Sum, Minimum, Maximum, SampleCount or pNN of one bucket.</summary>
        internal static double? Statistic(string stat, List<double> values)
        {
            if (values.Count == 0) return null;
            switch (stat)
            {
                case "Average": return values.Average();
                case "Sum": return values.Sum();
                case "Minimum": return values.Min();
                case "Maximum": return values.Max();
                case "SampleCount": return values.Count;
            }
            // Besides the five standard names, only pNN is understood here; CloudWatch also
            // accepts extended statistics such as trimmed mean (tm90), winsorized mean, trimmed
            // count, trimmed sum, percentile rank and IQM, and all of these throw
            // InvalidParameterValue here.
            if (stat != null && stat.Length > 1 && (stat[0] == 'p' || stat[0] == 'P') &&
                double.TryParse(stat.Substring(1), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct) && pct >= 0 && pct <= 100)
            {
                var sorted = values.OrderBy(v => v).ToList();
                var rank = (int)Math.Ceiling(pct / 100.0 * sorted.Count) - 1;
                return sorted[Math.Clamp(rank, 0, sorted.Count - 1)];
            }
            throw Invalid($"The statistic {stat} is not valid.");
        }

        public static GetMetricStatisticsResponse GetMetricStatistics(RegionState r, GetMetricStatisticsRequest q)
        {
            if (string.IsNullOrEmpty(q.Namespace)) throw Missing("Namespace");
            if (string.IsNullOrEmpty(q.MetricName)) throw Missing("MetricName");
            if (q.StartTime == null) throw Missing("StartTime");
            if (q.EndTime == null) throw Missing("EndTime");
            CheckPeriod(q.Period);
            if (q.Statistics == null || q.Statistics.Count == 0) throw Missing("Statistics");
            var valid = new[] { "Average", "Sum", "Minimum", "Maximum", "SampleCount" };
            foreach (var s in q.Statistics)
                if (!valid.Contains(s)) throw Invalid($"The parameter Statistics contains an invalid value: {s}");
            if (Utc(q.StartTime.Value) >= Utc(q.EndTime.Value)) throw Invalid("The parameter StartTime must be less than the parameter EndTime.");
            var period = q.Period.Value;
            if ((Utc(q.EndTime.Value) - Utc(q.StartTime.Value)).TotalSeconds / period > 1440)
                throw Combination("You have requested up to 1,440 datapoints, which exceeds the limit of 1,440. You may reduce the datapoints requested by increasing Period, or decreasing the time range.");

            var series = Find(r, q.Namespace, q.MetricName, q.Dimensions, q.Unit?.Value).ToList();
            var unit = q.Unit ?? (series.FirstOrDefault()?.Unit is { } u ? StandardUnit.FindValue(u) : StandardUnit.None);
            // Datapoints come out in ascending time order because Buckets returns a sorted
            // dictionary; CloudWatch does not promise any order for GetMetricStatistics
            // datapoints, so callers that rely on this order will pass here but may fail against
            // the service.
            var points = Buckets(series, q.StartTime.Value, q.EndTime.Value, period).Select(b =>
            {
                var d = new Datapoint { Timestamp = b.Key, Unit = unit };
                foreach (var s in q.Statistics)
                {
                    var v = Statistic(s, b.Value);
                    switch (s)
                    {
                        case "Average": d.Average = v; break;
                        case "Sum": d.Sum = v; break;
                        case "Minimum": d.Minimum = v; break;
                        case "Maximum": d.Maximum = v; break;
                        case "SampleCount": d.SampleCount = v; break;
                    }
                }
                return d;
            }).ToList();
            return new GetMetricStatisticsResponse { Datapoints = points, Label = q.MetricName };
        }

        public static GetMetricDataResponse GetMetricData(RegionState r, GetMetricDataRequest q)
        {
            if (q.StartTime == null) throw Missing("StartTime");
            if (q.EndTime == null) throw Missing("EndTime");
            if (q.MetricDataQueries == null || q.MetricDataQueries.Count == 0) throw Missing("MetricDataQueries");
            if (q.MetricDataQueries.Count > 500) throw Invalid("The collection MetricDataQueries must not have a size greater than 500.");
            if (Utc(q.StartTime.Value) >= Utc(q.EndTime.Value)) throw Invalid("The parameter StartTime must be less than the parameter EndTime.");
            var ids = new HashSet<string>();
            var all = new List<(MetricDataQuery query, List<(DateTime t, double v)> points)>();
            foreach (var query in q.MetricDataQueries)
            {
                // Only the first character of Id is checked; CloudWatch also rejects ids
                // containing characters other than letters, digits and underscores, and such ids
                // are accepted here.
                if (string.IsNullOrEmpty(query.Id) || !char.IsLower(query.Id[0]))
                    throw Invalid($"The value {query.Id} for parameter MetricDataQueries.member.Id is not valid: it must start with a lower-case letter.");
                if (!ids.Add(query.Id)) throw Invalid($"The value {query.Id} for parameter MetricDataQueries.member.Id is not unique.");
                var stat = query.MetricStat ?? throw Combination($"The query {query.Id} needs a MetricStat (expressions are not supported by the stand-in).");
                if (stat.Metric == null) throw Missing("MetricStat.Metric");
                if (string.IsNullOrEmpty(stat.Stat)) throw Missing("MetricStat.Stat");
                CheckPeriod(stat.Period);
                Statistic(stat.Stat, new List<double> { 0 });
                var series = Find(r, stat.Metric.Namespace, stat.Metric.MetricName, stat.Metric.Dimensions, stat.Unit?.Value);
                var points = Buckets(series, q.StartTime.Value, q.EndTime.Value, stat.Period.Value)
                    .Select(b => (b.Key, Statistic(stat.Stat, b.Value).Value)).ToList();
                if (q.ScanBy == null || q.ScanBy == ScanBy.TimestampDescending) points.Reverse();
                if (query.ReturnData != false) all.Add((query, points));
            }

            // Pages hold at most MaxDatapoints values across all results, as CloudWatch pages them.
            var flat = all.SelectMany((x, i) => x.points.Select(p => (i, p))).ToList();
            var max = q.MaxDatapoints is > 0 ? q.MaxDatapoints.Value : 100800;
            var page = Paging.Page(flat, q.NextToken, max, max, out var next,
                m => StandInErrors.Make<InvalidNextTokenException>(m, "InvalidNextToken"));
            var results = all.Select((x, i) => new MetricDataResult
            {
                Id = x.query.Id,
                Label = x.query.Label ?? x.query.MetricStat.Metric.MetricName,
                StatusCode = StatusCode.Complete,
                Timestamps = page.Where(p => p.i == i).Select(p => p.p.t).ToList(),
                Values = page.Where(p => p.i == i).Select(p => p.p.v).ToList(),
                Messages = new List<MessageData>(),
            }).Where((res, i) => next == null && string.IsNullOrEmpty(q.NextToken) || res.Timestamps.Count > 0).ToList();
            if (next != null) foreach (var res in results) res.StatusCode = StatusCode.PartialData;
            return new GetMetricDataResponse { MetricDataResults = results, NextToken = next, Messages = new List<MessageData>() };
        }

        public static ListMetricsResponse ListMetrics(RegionState r, ListMetricsRequest q)
        {
            // Every stored series is listed however old its points are, including series with no
            // points; CloudWatch's ListMetrics leaves out metrics that have received no new data
            // in the past two weeks.
            IEnumerable<MetricSeries> items = r.Metrics;
            if (!string.IsNullOrEmpty(q.Namespace)) items = items.Where(m => m.Namespace == q.Namespace);
            if (!string.IsNullOrEmpty(q.MetricName)) items = items.Where(m => m.MetricName == q.MetricName);
            if (q.Dimensions != null)
                foreach (var f in q.Dimensions)
                    items = items.Where(m => m.Dimensions != null && m.Dimensions.Any(d => d.Name == f.Name && (f.Value == null || d.Value == f.Value)));
            if (q.RecentlyActive == RecentlyActive.PT3H)
            {
                var since = DateTime.UtcNow.AddHours(-3);
                items = items.Where(m => m.Points.Any(p => Utc(p.Timestamp) >= since));
            }
            var metrics = items.Select(m => new Metric { Namespace = m.Namespace, MetricName = m.MetricName, Dimensions = StandInState.CloneAll(m.Dimensions ?? new List<Dimension>()) })
                .GroupBy(m => m.Namespace + "\n" + m.MetricName + "\n" + string.Join("\n", m.Dimensions.OrderBy(d => d.Name).Select(d => d.Name + "=" + d.Value)))
                .Select(g => g.First()).ToList();
            var page = Paging.Page(metrics, q.NextToken, null, 500, out var next,
                m => StandInErrors.Make<InvalidNextTokenException>(m, "InvalidNextToken"));
            return new ListMetricsResponse { Metrics = page, NextToken = next };
        }

        /// <summary>
        /// Draws the widget's time series as a PNG line chart: each row of "metrics" is
        /// [namespace, name, dimension name, value, …, optional options]; "stat" (default Average),
        /// "period" (default 300), "start"/"end" (ISO 8601 durations relative to now, or times),
        /// "width"/"height" (default 600 × 395) are read as CloudWatch reads them.
        /// </summary>
        public static GetMetricWidgetImageResponse GetMetricWidgetImage(RegionState r, GetMetricWidgetImageRequest q)
        {
            if (string.IsNullOrWhiteSpace(q.MetricWidget)) throw Missing("MetricWidget");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(q.MetricWidget); }
            catch (JsonException e) { throw Invalid("The parameter MetricWidget is not valid JSON: " + e.Message); }
            using (doc)
            {
                var root = doc.RootElement;
                int Int(string name, int fallback) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : fallback;
                string Str(string name, string fallback) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : fallback;
                var width = Math.Clamp(Int("width", 600), 1, 2000);
                var height = Math.Clamp(Int("height", 395), 1, 2000);
                var period = Int("period", 300);
                var stat = Str("stat", "Average");
                var now = DateTime.UtcNow;
                var start = When(Str("start", "-PT3H"), now);
                var end = When(Str("end", "P0D"), now);
                var lines = new List<List<(DateTime t, double v)>>();
                // Only metrics, stat, period, start, end, width and height are read; other widget
                // properties such as title, view, yAxis or annotations are ignored, and rows that
                // use an expression or the "..." shorthand for repeating the previous row are not
                // understood as CloudWatch understands them.
                if (root.TryGetProperty("metrics", out var rows) && rows.ValueKind == JsonValueKind.Array)
                {
                    foreach (var row in rows.EnumerateArray())
                    {
                        var parts = row.EnumerateArray().ToList();
                        var texts = parts.Where(p => p.ValueKind == JsonValueKind.String).Select(p => p.GetString()).ToList();
                        if (texts.Count < 2) throw Invalid("Each row of metrics needs a namespace and a metric name.");
                        var rowStat = stat;
                        // A row's options object can override only stat; any period, label, color
                        // or other per-row option in it is ignored, unlike CloudWatch.
                        var options = parts.FirstOrDefault(p => p.ValueKind == JsonValueKind.Object);
                        if (options.ValueKind == JsonValueKind.Object && options.TryGetProperty("stat", out var s) && s.ValueKind == JsonValueKind.String)
                            rowStat = s.GetString();
                        var dims = new List<Dimension>();
                        for (var i = 2; i + 1 < texts.Count; i += 2) dims.Add(new Dimension { Name = texts[i], Value = texts[i + 1] });
                        var buckets = Buckets(Find(r, texts[0], texts[1], dims, null), start, end, period);
                        lines.Add(buckets.Select(b => (b.Key, Statistic(rowStat, b.Value).Value)).ToList());
                    }
                }
                var png = StandInPng.LineChart(width, height, start, end, lines);
                return new GetMetricWidgetImageResponse { MetricWidgetImage = new MemoryStream(png) };
            }
        }

        /// <summary>"-P14D", "-PT3H", "P0D" relative to now, or an ISO 8601 time.</summary>
        private static DateTime When(string text, DateTime now)
        {
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t)) return t;
            var negative = text.StartsWith("-");
            try
            {
                var span = System.Xml.XmlConvert.ToTimeSpan(negative ? text.Substring(1) : text);
                return negative ? now - span : now + span;
            }
            catch (FormatException)
            {
                throw Invalid($"The time {text} in MetricWidget is not valid.");
            }
        }
    }
}
