// AWS stand-in for CloudWatch Logs: the log events a region holds per log group, and a Logs Insights interpreter for the query commands the code sends (fields, filter, stats … by, sort, limit).
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Amazon.CloudWatchLogs.Model;

namespace AwsStandIn
{
    /// <summary>One log event: its group, time and message (JSON messages are searchable by their dotted field names).</summary>
    public class LogEventRecord
    {
        public string LogGroupName { get; set; }
        public DateTime Timestamp { get; set; }
        public string Message { get; set; }
    }

    public partial class RegionState
    {
        public List<string> LogGroups { get; set; } = new();
        public List<LogEventRecord> LogEvents { get; set; } = new();

        /// <summary>
        /// Query results stay here with no expiry for as long as this RegionState lives, while the
        /// service keeps results only for a limited time.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Dictionary<string, List<List<ResultField>>> LogQueries { get; } = new();
    }
}

namespace Amazon.CloudWatchLogs
{
    using AwsStandIn;

    public partial interface IAmazonCloudWatchLogs
    {
        Task<GetQueryResultsResponse> GetQueryResultsAsync(GetQueryResultsRequest request, CancellationToken cancellationToken = default);
        Task<StartQueryResponse> StartQueryAsync(StartQueryRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonCloudWatchLogsClient
    {
        public Task<StartQueryResponse> StartQueryAsync(StartQueryRequest request, CancellationToken cancellationToken = default) =>
            Call(r => Insights.Start(r, request), cancellationToken);

        /// <summary>
        /// StartQuery has already run the whole query, so this stub always reports Complete and
        /// never Running or Scheduled; the service runs queries asynchronously, and callers poll
        /// until the status leaves Running. RecordsMatched is the number of stored result rows,
        /// counted after stats and limit, whereas the service counts the log events that matched.
        /// </summary>
        public Task<GetQueryResultsResponse> GetQueryResultsAsync(GetQueryResultsRequest request, CancellationToken cancellationToken = default) =>
            Call(r =>
            {
                if (string.IsNullOrEmpty(request.QueryId) || !r.LogQueries.TryGetValue(request.QueryId, out var rows))
                    throw StandInErrors.Make<ResourceNotFoundException>($"Query {request.QueryId} does not exist.", "ResourceNotFoundException");
                return new GetQueryResultsResponse
                {
                    Status = QueryStatus.Complete,
                    Results = rows.Select(row => row.Select(f => new ResultField { Field = f.Field, Value = f.Value }).ToList()).ToList(),
                    Statistics = new QueryStatistics { RecordsMatched = rows.Count },
                };
            }, cancellationToken);
    }

    /// <summary>
    /// Runs a Logs Insights query at StartQuery over the events of the log group(s) whose time lies
    /// in [StartTime, EndTime] (epoch seconds, as the API takes them); results are kept under the new
    /// query id and GetQueryResults returns them with status Complete. Supported: fields; filter
    /// with =, !=, =~ /regex/, ispresent(), not, and, or, parentheses; stats with count, sum, avg,
    /// min, max, latest, earliest (… as name) by fields; sort field [asc|desc]; limit n.
    /// </summary>
    internal static class Insights
    {
        private static Exception Malformed(string m) => StandInErrors.Make<MalformedQueryException>(m, "MalformedQueryException");

        public static StartQueryResponse Start(RegionState r, StartQueryRequest q)
        {
            var groups = new List<string>();
            // Both LogGroupName and LogGroupNames are merged into one list here. The service
            // accepts exactly one of logGroupName, logGroupNames or logGroupIdentifiers, and
            // rejects a request that sets more than one.
            if (!string.IsNullOrEmpty(q.LogGroupName)) groups.Add(q.LogGroupName);
            if (q.LogGroupNames != null) groups.AddRange(q.LogGroupNames);
            if (groups.Count == 0) throw StandInErrors.Make<InvalidParameterException>("A log group name is required.", "InvalidParameterException");
            foreach (var g in groups)
                if (!r.LogGroups.Contains(g) && r.LogEvents.All(e => e.LogGroupName != g))
                    throw StandInErrors.Make<ResourceNotFoundException>($"Log group '{g}' does not exist.", "ResourceNotFoundException");
            if (string.IsNullOrWhiteSpace(q.QueryString)) throw Malformed("The query string is empty.");
            if (q.Limit is < 1 or > 10000) throw StandInErrors.Make<InvalidParameterException>("Limit must be between 1 and 10000.", "InvalidParameterException");
            DateTime start, end;
            try
            {
                start = DateTimeOffset.FromUnixTimeSeconds(q.StartTime ?? throw StandInErrors.Make<InvalidParameterException>("StartTime is required.", "InvalidParameterException")).UtcDateTime;
                end = DateTimeOffset.FromUnixTimeSeconds(q.EndTime ?? throw StandInErrors.Make<InvalidParameterException>("EndTime is required.", "InvalidParameterException")).UtcDateTime;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw StandInErrors.Make<InvalidParameterException>("StartTime and EndTime are epoch seconds; the value given is out of range.", "InvalidParameterException");
            }
            if (end < start) throw StandInErrors.Make<InvalidParameterException>("EndTime must not be before StartTime.", "InvalidParameterException");

            var rows = r.LogEvents.Where(e => groups.Contains(e.LogGroupName))
                .Where(e => e.Timestamp.ToUniversalTime() >= start && e.Timestamp.ToUniversalTime() <= end)
                .OrderByDescending(e => e.Timestamp)
                .Select(Flatten).ToList();
            // Rows hold only flattened event fields, so results never carry the @ptr field that
            // the service adds to each row.
            var result = Run(q.QueryString, rows, out var display);
            var limit = q.Limit ?? 1000;
            var output = result.Take(limit).Select(row =>
                (display ?? row.Keys.ToList()).Where(row.ContainsKey).Select(k => new ResultField { Field = k, Value = row[k] }).ToList()).ToList();
            var id = Guid.NewGuid().ToString();
            r.LogQueries[id] = output;
            return new StartQueryResponse { QueryId = id };
        }

        private static Dictionary<string, string> Flatten(LogEventRecord e)
        {
            var row = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["@timestamp"] = e.Timestamp.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                ["@message"] = e.Message ?? "",
                ["@log"] = e.LogGroupName,
            };
            try
            {
                using var doc = JsonDocument.Parse(e.Message ?? "");
                void Walk(JsonElement el, string prefix)
                {
                    if (el.ValueKind == JsonValueKind.Object)
                        foreach (var p in el.EnumerateObject()) Walk(p.Value, prefix == null ? p.Name : prefix + "." + p.Name);
                    else if (el.ValueKind == JsonValueKind.Array)
                    {
                        var i = 0;
                        foreach (var item in el.EnumerateArray()) Walk(item, prefix + "." + i++);
                    }
                    else if (prefix != null && el.ValueKind != JsonValueKind.Null)
                        row[prefix] = el.ValueKind == JsonValueKind.String ? el.GetString() : el.GetRawText();
                }
                if (doc.RootElement.ValueKind == JsonValueKind.Object) Walk(doc.RootElement, null);
            }
            catch (JsonException)
            {
            }
            return row;
        }

        private static List<string> SplitTop(string text, char separator)
        {
            var parts = new List<string>();
            var depth = 0;
            char quote = '\0';
            var start = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (quote != '\0') { if (ch == quote && text[i - 1] != '\\') quote = '\0'; continue; }
                if (ch == '"' || ch == '\'' || ch == '/' && i > 0 && text.Substring(0, i).TrimEnd().EndsWith("=~")) { quote = ch; continue; }
                if (ch == '(') depth++;
                else if (ch == ')') depth--;
                else if (ch == separator && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(text.Substring(start));
            return parts.Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        }

        private static List<Dictionary<string, string>> Run(string query, List<Dictionary<string, string>> rows, out List<string> display)
        {
            display = null;
            // Only fields, filter, stats, sort and limit are interpreted. Other Logs Insights
            // commands, such as parse, display or dedup, raise MalformedQueryException in this
            // stub, though the service runs them.
            foreach (var command in SplitTop(query, '|'))
            {
                var m = Regex.Match(command, @"^(\w+)\s*(.*)$", RegexOptions.Singleline);
                if (!m.Success) throw Malformed("Cannot read the command: " + command);
                var verb = m.Groups[1].Value.ToLowerInvariant();
                var rest = m.Groups[2].Value.Trim();
                switch (verb)
                {
                    case "fields":
                        display = SplitTop(rest, ',');
                        break;
                    case "filter":
                        var filter = new FilterParser(rest).Parse();
                        rows = rows.Where(filter).ToList();
                        break;
                    case "stats":
                        rows = Stats(rest, rows, out display);
                        break;
                    case "sort":
                        var sm = Regex.Match(rest, @"^([\w@.]+)\s*(asc|desc)?$", RegexOptions.IgnoreCase);
                        if (!sm.Success) throw Malformed("Cannot read sort: " + rest);
                        var field = sm.Groups[1].Value;
                        var ordered = rows.OrderBy(x => x.TryGetValue(field, out var v) ? v : null, Comparer<string>.Create(CompareValues));
                        rows = (sm.Groups[2].Value.Equals("desc", StringComparison.OrdinalIgnoreCase)
                            ? rows.OrderByDescending(x => x.TryGetValue(field, out var v) ? v : null, Comparer<string>.Create(CompareValues))
                            : ordered).ToList();
                        break;
                    case "limit":
                        if (!int.TryParse(rest, out var n) || n < 1) throw Malformed("Cannot read limit: " + rest);
                        rows = rows.Take(n).ToList();
                        break;
                    default:
                        throw Malformed($"The stand-in does not run the command '{verb}'.");
                }
            }
            return rows;
        }

        private static int CompareValues(string a, string b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }

        private static List<Dictionary<string, string>> Stats(string text, List<Dictionary<string, string>> rows, out List<string> display)
        {
            var byAt = Regex.Match(text, @"\bby\b(?![^(]*\))", RegexOptions.IgnoreCase);
            var aggText = byAt.Success ? text.Substring(0, byAt.Index) : text;
            // Group keys are taken as plain field names, so a key such as bin(5m) matches no
            // field. Every row then falls into one group, unlike the service, which buckets rows
            // by time for bin().
            var keys = byAt.Success ? SplitTop(text.Substring(byAt.Index + 2), ',') : new List<string>();
            var aggs = SplitTop(aggText, ',').Select(a =>
            {
                var am = Regex.Match(a, @"^(\w+)\s*\(\s*([^)]*?)\s*\)\s*(?:as\s+([\w@.]+))?$", RegexOptions.IgnoreCase);
                if (!am.Success) throw Malformed("Cannot read the aggregate: " + a);
                var fn = am.Groups[1].Value.ToLowerInvariant();
                var arg = am.Groups[2].Value;
                var name = am.Groups[3].Success ? am.Groups[3].Value : $"{am.Groups[1].Value}({arg})";
                return (fn, arg, name);
            }).ToList();
            display = keys.Concat(aggs.Select(a => a.name)).ToList();
            var output = new List<Dictionary<string, string>>();
            foreach (var group in rows.GroupBy(row => string.Join("\u0001", keys.Select(k => row.TryGetValue(k, out var v) ? v : ""))))
            {
                var list = group.ToList();
                var outRow = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var k in keys)
                    if (list[0].TryGetValue(k, out var v)) outRow[k] = v;
                foreach (var (fn, arg, name) in aggs)
                {
                    var present = list.Where(x => arg == "*" || x.ContainsKey(arg)).ToList();
                    var numbers = present.Select(x => arg == "*" ? 0 : double.TryParse(x[arg], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN)
                        .Where(d => !double.IsNaN(d)).ToList();
                    var byTime = present.OrderBy(x => x.TryGetValue("@timestamp", out var t) ? t : "", StringComparer.Ordinal).ToList();
                    // Only count, sum, avg, min, max, latest and earliest are computed. Other
                    // service functions, such as count_distinct, pct or stddev, raise
                    // MalformedQueryException here.
                    string value = fn switch
                    {
                        "count" => present.Count.ToString(CultureInfo.InvariantCulture),
                        "sum" => numbers.Sum().ToString(CultureInfo.InvariantCulture),
                        "avg" => numbers.Count == 0 ? null : numbers.Average().ToString(CultureInfo.InvariantCulture),
                        "min" => numbers.Count == 0 ? null : numbers.Min().ToString(CultureInfo.InvariantCulture),
                        "max" => numbers.Count == 0 ? null : numbers.Max().ToString(CultureInfo.InvariantCulture),
                        "latest" => byTime.Count == 0 ? null : byTime[^1][arg],
                        "earliest" => byTime.Count == 0 ? null : byTime[0][arg],
                        _ => throw Malformed($"The stand-in does not compute '{fn}'."),
                    };
                    if (value != null) outRow[name] = value;
                }
                // A row keeps the group's latest time, so "latest(...)" works again on stats output.
                var last = list.Select(x => x.TryGetValue("@timestamp", out var t) ? t : null).Where(t => t != null).DefaultIfEmpty(null).Max(StringComparer.Ordinal);
                if (last != null && !outRow.ContainsKey("@timestamp")) outRow["@timestamp"] = last;
                output.Add(outRow);
            }
            return output;
        }

        /// <summary>filter expressions: comparisons, =~ /regex/, ispresent(), not, and, or, parentheses.</summary>
        private sealed class FilterParser
        {
            private readonly List<string> _tokens;
            private int _at;

            public FilterParser(string text)
            {
                _tokens = Regex.Matches(text, "\"(?:[^\"\\\\]|\\\\.)*\"|'(?:[^'\\\\]|\\\\.)*'|/(?:[^/\\\\]|\\\\.)*/|=~|!=|>=|<=|[=<>()]|[\\w@.\\-]+")
                    .Select(x => x.Value).ToList();
            }

            private string Peek => _at < _tokens.Count ? _tokens[_at] : null;
            private string Next() => _at < _tokens.Count ? _tokens[_at++] : throw Malformed("The filter ends too early.");

            public Func<Dictionary<string, string>, bool> Parse()
            {
                var f = Or();
                if (Peek != null) throw Malformed("Unexpected '" + Peek + "' in filter.");
                return f;
            }

            private Func<Dictionary<string, string>, bool> Or()
            {
                var left = And();
                while (string.Equals(Peek, "or", StringComparison.OrdinalIgnoreCase)) { Next(); var l = left; var r = And(); left = x => l(x) || r(x); }
                return left;
            }

            private Func<Dictionary<string, string>, bool> And()
            {
                var left = Unary();
                while (string.Equals(Peek, "and", StringComparison.OrdinalIgnoreCase)) { Next(); var l = left; var r = Unary(); left = x => l(x) && r(x); }
                return left;
            }

            private Func<Dictionary<string, string>, bool> Unary()
            {
                if (string.Equals(Peek, "not", StringComparison.OrdinalIgnoreCase)) { Next(); var inner = Unary(); return x => !inner(x); }
                if (Peek == "(") { Next(); var inner = Or(); if (Next() != ")") throw Malformed("Missing ')' in filter."); return inner; }
                var name = Next();
                if (string.Equals(name, "ispresent", StringComparison.OrdinalIgnoreCase))
                {
                    if (Next() != "(") throw Malformed("ispresent needs a field.");
                    var field = Next();
                    if (Next() != ")") throw Malformed("Missing ')' after ispresent.");
                    return x => x.ContainsKey(field);
                }
                var op = Next();
                var operand = Next();
                if (op == "=~")
                {
                    if (!(operand.Length >= 2 && operand[0] == '/' && operand[^1] == '/')) throw Malformed("=~ needs a /regex/.");
                    var pattern = operand.Substring(1, operand.Length - 2);
                    var options = RegexOptions.None;
                    if (pattern.StartsWith("^(?i)")) { pattern = "^" + pattern.Substring(5); options |= RegexOptions.IgnoreCase; }
                    else if (pattern.StartsWith("(?i)")) { pattern = pattern.Substring(4); options |= RegexOptions.IgnoreCase; }
                    var re = new Regex(pattern, options);
                    return x => x.TryGetValue(name, out var v) && re.IsMatch(v);
                }
                var literal = operand.Length >= 2 && (operand[0] == '"' || operand[0] == '\'') ? Regex.Unescape(operand.Substring(1, operand.Length - 2)) : operand;
                // Only =, !=, <, >, <= and >= are compared after a field name. Service operators
                // such as like or in reach this default and raise MalformedQueryException in this
                // stub.
                return op switch
                {
                    "=" => x => x.TryGetValue(name, out var v) && CompareValues(v, literal) == 0,
                    "!=" => x => !x.TryGetValue(name, out var v) || CompareValues(v, literal) != 0,
                    ">" => x => x.TryGetValue(name, out var v) && CompareValues(v, literal) > 0,
                    "<" => x => x.TryGetValue(name, out var v) && CompareValues(v, literal) < 0,
                    ">=" => x => x.TryGetValue(name, out var v) && CompareValues(v, literal) >= 0,
                    "<=" => x => x.TryGetValue(name, out var v) && CompareValues(v, literal) <= 0,
                    _ => throw Malformed($"The stand-in does not read the operator '{op}'."),
                };
            }
        }
    }
}
