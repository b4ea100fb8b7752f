using Models;

namespace Services.AmazonWsm
{
    /// <summary>Pure aggregation functions for the Fleet Visualiser — no IO, so the
    /// percentage handling, bucketing and dedup rules are trivially unit-testable.</summary>
    public static class FleetVisualiserAggregation
    {
        /// <summary>Treats a stored timestamp as local time and converts it to UTC
        /// for the browser.</summary>
        public static DateTime Utc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
        /// <summary>Normalise a raw reading: non-finite, negative or above 100 is
        /// "no reading" (null), never a chart that zig-zags through an invented value.</summary>
        public static double? Percent(double value)
        {
            if (!double.IsFinite(value) || value < 0 || value > 100) return null;
            return value;
        }

        /// <summary>Shape one WorkSpace's raw 1-minute CPU rows into outlier-safe points:
        /// newest row wins inside a duplicate-time bucket, every bucket of the window is
        /// present (missing stays a null gap), and invalid readings are gaps.</summary>
        public static FleetNode BuildNode(string instanceId, int users,
            IEnumerable<FleetNodeSample> source, DateTime from, DateTime until, bool ambiguous)
        {
            // Newest first, ties by higher Id. GroupBy keeps this order, so First() per bucket is
            // the newest row, rows[0] is the last-seen row and capacity comes from the newest
            // positive reading.
            var rows = source.OrderByDescending(s => s.Time).ThenByDescending(s => s.Id).ToList();
            // Samples are matched into 5-minute buckets, so a reading that lands just
            // across a minute boundary still falls into the same bucket.
            var byBucket = rows.GroupBy(s => s.Time.Ticks / TimeSpan.TicksPerMinute / 5)
                .ToDictionary(g => g.Key, g => g.First());
            var node = new FleetNode { InstanceId = instanceId, Users = users, Ambiguous = ambiguous,
                                       LastSeenUtc = rows.Count > 0 ? Utc(rows[0].Time) : (DateTime?)null,
                                       MemoryCapacityBytes = rows.FirstOrDefault(s => s.PhysicalMemory > 0)?.PhysicalMemory };
            // Both ends are inclusive, and a bucket is the minute count divided by 5. From 10:02
            // until 10:13 yields points for 10:00, 10:05 and 10:10. If until precedes from, Trend
            // stays empty.
            for (long bucket = from.Ticks / TimeSpan.TicksPerMinute / 5; bucket <= until.Ticks / TimeSpan.TicksPerMinute / 5; bucket++)
            {
                byBucket.TryGetValue(bucket, out var s);
                node.Trend.Add(new FleetNodePoint
                {
                    TimeUtc = Utc(new DateTime(bucket * 5 * TimeSpan.TicksPerMinute)),
                    Cpu = s is null ? null : Percent(s.Cpu),
                    Memory = s is null ? null : Percent(s.Memory)
                });
            }
            // Nullable Average skips gaps and yields null when every bucket is a gap.
            node.Cpu = node.Trend.Average(p => p.Cpu);
            node.Memory = node.Trend.Average(p => p.Memory);
            return node;
        }

        /// <summary>Shape raw CPU/memory rows into the per-user lines: the newest reading
        /// per session username within the window, its 5-minute trend and the user's
        /// captured processes. A user without any reading in the window is marked stale.</summary>
        public static List<FleetUserNode> UserNodes(IEnumerable<FleetNodeSample> source,
            IEnumerable<string> sessionUsers, DateTime from, DateTime until, IEnumerable<WorkSpaceProcess>? processes = null)
        {
            // Both window ends are inclusive. Names match trimmed and case-insensitively, and a
            // name with no samples gets an empty sequence from the lookup.
            var samples = source
                .Where(s => s.Time >= from && s.Time <= until && !string.IsNullOrWhiteSpace(s.Username))
                .ToLookup(s => s.Username!.Trim(), StringComparer.OrdinalIgnoreCase);
            // Use the captured process owner/name fields of the process rows.
            var owners = Owners(processes?.Where(p => p.CreatedDate >= from && p.CreatedDate <= until) ?? Enumerable.Empty<WorkSpaceProcess>())
                .ToDictionary(o => o.Username, StringComparer.OrdinalIgnoreCase);
            return sessionUsers
                .Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(u => u, StringComparer.OrdinalIgnoreCase).Select(name =>
                {
                    var valid = samples[name].OrderByDescending(s => s.Time).ThenByDescending(s => s.Id).ToList();
                    var latest = valid.FirstOrDefault();
                    // Only the trend is used; the instance id, user count and ambiguity passed
                    // here are discarded.
                    var trend = BuildNode("", 1, valid, from, until, false);
                    owners.TryGetValue(name, out var owner);
                    return new FleetUserNode
                    {
                        Username = name,
                        Cpu = latest is null ? null : Percent(latest.Cpu),
                        Memory = latest is null ? null : Percent(latest.Memory),
                        IsStale = latest is null,
                        LastSeenUtc = latest is null ? null : Utc(latest.Time),
                        Trend = trend.Trend,
                        ProcessLastSeenUtc = owner?.LastSeenUtc,
                        Processes = owner?.Processes ?? new List<FleetCapturedProcess>()
                    };
                }).ToList();
        }

        /// <summary>Actual measured process owners in a capture window. Per session user
        /// only the newest capture counts, and only captures within two minutes of the
        /// newest capture overall are used.</summary>
        public static List<FleetProcessOwner> Owners(IEnumerable<WorkSpaceProcess> source)
        {
            var rows = source.ToList();
            // Max throws on an empty sequence.
            if (rows.Count == 0) return [];
            var newest = rows.Max(p => p.CreatedDate);
            return rows
                .GroupBy(p => p.Username ?? "", StringComparer.OrdinalIgnoreCase)
                .SelectMany(g =>
                {
                    // Exact equality keeps every row of each session user's newest capture.
                    var latest = g.Max(p => p.CreatedDate);
                    return g.Where(p => p.CreatedDate == latest);
                })
                .Where(p => p.CreatedDate >= newest.AddMinutes(-2))
                .GroupBy(p => ((p.ProcessUsername ?? "").Trim().ToUpperInvariant(), (p.ProcessName ?? "").Trim().ToUpperInvariant()))
                .Select(g => g.OrderByDescending(p => p.CreatedDate).ThenByDescending(p => p.Id).First())
                .GroupBy(p => string.IsNullOrWhiteSpace(p.ProcessUsername) ? "Unknown owner" : p.ProcessUsername.Trim(),
                         StringComparer.OrdinalIgnoreCase)
                .Select(g => new FleetProcessOwner { Username = g.Key,
                    Cpu = g.Sum(p => (double)p.ProcessorUsage),
                    MemoryBytes = g.Sum(p => (double)Math.Max(0L, p.MemoryUsage)),
                    LastSeenUtc = Utc(g.Max(p => p.CreatedDate)),
                    Processes = g.OrderByDescending(p => p.ProcessorUsage).ThenByDescending(p => p.MemoryUsage)
                        .Select(p => new FleetCapturedProcess { Name = p.ProcessName,
                            Cpu = p.ProcessorUsage, MemoryBytes = Math.Max(0L, p.MemoryUsage), Count = p.ProcessCount }).ToList() })
                .OrderByDescending(p => p.Cpu).ThenByDescending(p => p.MemoryBytes).ToList();
        }
    }
}
