// AWS stand-in for Cost Explorer: the account's daily cost records, and cost-and-usage sums and dimension values computed from them.
using System.Globalization;
using Amazon.CostExplorer.Model;

namespace AwsStandIn
{
    /// <summary>One day's cost of one line: its dimensions (SERVICE, REGION, USAGE_TYPE …) and metric amounts (UnblendedCost …).</summary>
    public class CostRecord
    {
        public string Date { get; set; }
        public Dictionary<string, string> Dimensions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, decimal> Metrics { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string Unit { get; set; }
    }

    public partial class AccountState
    {
        public List<CostRecord> CostAndUsage { get; set; } = new();
    }
}

namespace Amazon.CostExplorer
{
    using AwsStandIn;

    public partial interface IAmazonCostExplorer
    {
        Task<GetCostAndUsageResponse> GetCostAndUsageAsync(GetCostAndUsageRequest request, CancellationToken cancellationToken = default);
        Task<GetDimensionValuesResponse> GetDimensionValuesAsync(GetDimensionValuesRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonCostExplorerClient
    {
        public Task<GetCostAndUsageResponse> GetCostAndUsageAsync(GetCostAndUsageRequest request, CancellationToken cancellationToken = default) =>
            CallAccount(a => StandIn.GetCostAndUsage(a, request), cancellationToken);

        public Task<GetDimensionValuesResponse> GetDimensionValuesAsync(GetDimensionValuesRequest request, CancellationToken cancellationToken = default) =>
            CallAccount(a => StandIn.GetDimensionValues(a, request), cancellationToken);
    }

    /// <summary>
    /// Cost Explorer rules: TimePeriod is [Start, End) in yyyy-MM-dd; Granularity DAILY or MONTHLY
    /// buckets the records; Filter (Dimensions, And, Or, Not) selects them; GroupBy DIMENSION keys
    /// split each bucket; amounts are sums, written as invariant strings. Metric names are matched
    /// without regard to case or underscores (BlendedCost = BLENDED_COST).
    /// </summary>
    internal static class StandIn
    {
        private static readonly string[] KnownMetrics = { "AmortizedCost", "BlendedCost", "NetAmortizedCost", "NetUnblendedCost", "NormalizedUsageAmount", "UnblendedCost", "UsageQuantity" };

        private static Exception Invalid(string m) => StandInErrors.Make<ValidationException>(m, "ValidationException");

        private static string Norm(string metric) => metric?.Replace("_", "").ToLowerInvariant();

        private static (DateTime start, DateTime end) Period(DateInterval p)
        {
            if (p == null) throw Invalid("TimePeriod is required.");
            if (!DateTime.TryParseExact(p.Start, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var s) ||
                !DateTime.TryParseExact(p.End, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var e))
                throw Invalid("TimePeriod Start and End must be dates in the form yyyy-MM-dd.");
            if (s >= e) throw Invalid("Start date must be before end date.");
            return (s, e);
        }

        /// <summary>
        /// Only Dimensions, And, Or and Not are read here. A Tags or CostCategories expression and
        /// the Dimensions MatchOptions are ignored, so a filter made only of them selects every
        /// record, whereas Cost Explorer applies them.
        /// </summary>
        private static bool Matches(CostRecord rec, Expression f)
        {
            if (f == null) return true;
            if (f.Dimensions != null)
            {
                var key = f.Dimensions.Key?.Value ?? throw Invalid("Dimensions.Key is required.");
                rec.Dimensions.TryGetValue(key, out var v);
                if (!(f.Dimensions.Values ?? new List<string>()).Contains(v ?? "")) return false;
            }
            if (f.And != null && f.And.Count > 0 && !f.And.All(x => Matches(rec, x))) return false;
            if (f.Or != null && f.Or.Count > 0 && !f.Or.Any(x => Matches(rec, x))) return false;
            if (f.Not != null && Matches(rec, f.Not)) return false;
            return true;
        }

        private static Dictionary<string, MetricValue> Sum(IEnumerable<CostRecord> recs, List<string> metrics) =>
            metrics.ToDictionary(m => m, m =>
            {
                var list = recs.ToList();
                var total = list.Sum(r => r.Metrics.Where(kv => Norm(kv.Key) == Norm(m)).Sum(kv => kv.Value));
                var unit = Norm(m) == "usagequantity" || Norm(m) == "normalizedusageamount" ? "N/A" : list.FirstOrDefault()?.Unit ?? "USD";
                return new MetricValue { Amount = total.ToString(CultureInfo.InvariantCulture), Unit = unit };
            });

        public static GetCostAndUsageResponse GetCostAndUsage(AccountState a, GetCostAndUsageRequest q)
        {
            var (start, end) = Period(q.TimePeriod);
            if (q.Granularity == null) throw Invalid("Granularity is required.");
            var g = q.Granularity.Value;
            // HOURLY appears in the listed enum set but is rejected here, whereas Cost Explorer
            // accepts HOURLY for accounts that have hourly data turned on.
            if (g != "DAILY" && g != "MONTHLY")
                throw Invalid($"1 validation error detected: Value '{g}' at 'granularity' failed to satisfy constraint: Member must satisfy enum value set: [DAILY, MONTHLY, HOURLY]");
            if (q.Metrics == null || q.Metrics.Count == 0) throw Invalid("Metrics is required.");
            foreach (var m in q.Metrics)
                if (!KnownMetrics.Any(k => Norm(k) == Norm(m))) throw Invalid($"Metric {m} is not valid.");
            var groupBy = q.GroupBy ?? new List<GroupDefinition>();
            if (groupBy.Count > 2) throw Invalid("GroupBy can have at most two definitions.");
            foreach (var gd in groupBy)
                if (gd.Type != GroupDefinitionType.DIMENSION) throw Invalid("The stand-in groups by DIMENSION only.");

            var records = a.CostAndUsage.Where(r => Matches(r, q.Filter)).Select(r =>
                (rec: r, day: DateTime.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue))
                .Where(x => x.day >= start && x.day < end).ToList();

            var results = new List<ResultByTime>();
            for (var from = start; from < end;)
            {
                var to = g == "DAILY" ? from.AddDays(1) : new DateTime(from.Year, from.Month, 1).AddMonths(1);
                if (to > end) to = end;
                var inBucket = records.Where(x => x.day >= from && x.day < to).Select(x => x.rec).ToList();
                var result = new ResultByTime
                {
                    TimePeriod = new DateInterval { Start = from.ToString("yyyy-MM-dd"), End = to.ToString("yyyy-MM-dd") },
                    Estimated = to > DateTime.UtcNow.Date.AddDays(-1),
                    Groups = new List<Group>(),
                    Total = new Dictionary<string, MetricValue>(),
                };
                if (groupBy.Count == 0)
                    result.Total = Sum(inBucket, q.Metrics);
                else
                    result.Groups = inBucket.GroupBy(r => string.Join("\u0001", groupBy.Select(gd => r.Dimensions.TryGetValue(gd.Key ?? "", out var v) ? v : "NoValue")))
                        .Select(grp => new Group { Keys = grp.Key.Split('\u0001').ToList(), Metrics = Sum(grp, q.Metrics) })
                        .OrderBy(grp => string.Join(",", grp.Keys)).ToList();
                results.Add(result);
                from = to;
            }
            var page = Paging.Page(results, q.NextPageToken, null, 100, out var next,
                m => StandInErrors.Make<InvalidNextTokenException>(m, "InvalidNextTokenException"));
            return new GetCostAndUsageResponse { ResultsByTime = page, NextPageToken = next, GroupDefinitions = StandInState.CloneAll(groupBy) };
        }

        public static GetDimensionValuesResponse GetDimensionValues(AccountState a, GetDimensionValuesRequest q)
        {
            var (start, end) = Period(q.TimePeriod);
            var key = q.Dimension?.Value ?? throw Invalid("Dimension is required.");
            if (q.Context != null && q.Context != Context.COST_AND_USAGE) throw Invalid("The stand-in holds cost and usage only.");
            // The request's Filter, SortBy and MaxResults are not read here. Values always come
            // sorted ordinally, in pages of up to 1000, with empty Attributes, whereas Cost
            // Explorer applies those fields and can return attributes such as an account's
            // description.
            var values = a.CostAndUsage
                .Where(r => DateTime.TryParseExact(r.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d >= start && d < end)
                .Select(r => r.Dimensions.TryGetValue(key, out var v) ? v : null)
                .Where(v => !string.IsNullOrEmpty(v))
                .Where(v => string.IsNullOrEmpty(q.SearchString) || v.Contains(q.SearchString, StringComparison.OrdinalIgnoreCase))
                .Distinct().OrderBy(v => v, StringComparer.Ordinal).ToList();
            var page = Paging.Page(values, q.NextPageToken, null, 1000, out var next,
                m => StandInErrors.Make<InvalidNextTokenException>(m, "InvalidNextTokenException"));
            return new GetDimensionValuesResponse
            {
                DimensionValues = page.Select(v => new DimensionValuesWithAttributes { Value = v, Attributes = new Dictionary<string, string>() }).ToList(),
                ReturnSize = page.Count,
                TotalSize = values.Count,
                NextPageToken = next,
            };
        }
    }
}
