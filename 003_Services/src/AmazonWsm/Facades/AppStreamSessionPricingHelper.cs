/*
 * Prices one AppStream session by matching its fleet against stored price rows.
 * AttachPriceAndComputeAsync reads the fleet from AWS to learn its platform, fleet type and
 * sessions per instance, and falls back to the fleet's image when the fleet has no platform. It
 * then loads on-demand rows for the session's region and instance type and ranks them with
 * ScoreCandidate. The best row's id is written onto the session and its rate sets the compute
 * cost. Windows fleets also get the newest per-user price row.
 */
using Amazon.AppStream;
using Amazon.AppStream.Model;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models;

namespace Services.AmazonWsm.Facades;

public class AppStreamSessionPricingHelper
{
    private readonly WsmContext _db;

    public AppStreamSessionPricingHelper(WsmContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Throws InvalidOperationException when the fleet, its image or a usable price row can't be
    /// found. The session object passed in is modified (PriceId) but not saved here.
    /// </summary>
    public async Task<SessionPricingResult> AttachPriceAndComputeAsync(AppStreamSession session, IAmazonAppStream client)
    {
        if (session == null)
            throw new ArgumentNullException(nameof(session));
        if (string.IsNullOrWhiteSpace(session.FleetName))
            throw new InvalidOperationException("Session is missing FleetName.");

        // --- 1) Describe fleet to get platform / image info ---
        var fleetResp = await client.DescribeFleetsAsync(new DescribeFleetsRequest { Names = new List<string> { session.FleetName! } });
        // Asks for exactly one fleet by name, so the first entry is the only match. An empty or
        // null list means the fleet is absent in the client's region.
        var fleet = fleetResp.Fleets?.FirstOrDefault() ?? throw new InvalidOperationException($"Fleet '{session.FleetName}' not found in {session.Region}.");

        // Determine platform (Windows vs Linux family)
        var platform = (string)fleet.Platform;
        if (string.IsNullOrEmpty(platform))
        {
            // Derive from image if fleet doesn't explicitly state
            if (string.IsNullOrEmpty(fleet.ImageName))
                throw new InvalidOperationException("Fleet '" + session.FleetName + "' missing ImageName and Platform.");
            // Only reached when the fleet reports no platform, and it needs the fleet's ImageName
            // to look the image up.
            var imgResp = await client.DescribeImagesAsync(new DescribeImagesRequest { Names = new List<string> { fleet.ImageName! } });
            var img = imgResp.Images?.FirstOrDefault()
                      ?? throw new InvalidOperationException("Image '" + fleet.ImageName + "' not found.");
            platform = (string)img.Platform;
        }

        // Case-insensitive prefix test, so any value starting with WINDOWS counts as Windows and
        // every other value counts as non-Windows.
        var isWindows = platform.StartsWith("WINDOWS", StringComparison.OrdinalIgnoreCase);
        var isLinuxFamily = !isWindows; // LINUX, AMAZON_LINUX2, RHEL8, ROCKY8, etc.

        // --- 2) Determine fleet type (ELASTIC | ON_DEMAND | ALWAYS_ON) ---
        var isMultiSession = fleet.MaxConcurrentSessions is > 1; // MSWD if >1 session per instance
        // Uses the SDK constant's Value when there is one, otherwise its string form, and
        // "ON_DEMAND" when FleetType is null.
        var fleetType = ((Amazon.Runtime.ConstantClass)fleet.FleetType)?.Value ?? fleet.FleetType?.ToString() ?? "ON_DEMAND";

        // --- 3) Candidate compute rows (exclude builders) ---
        var candidates = (await _db.AppStreamPricing.Where(p =>
                                p.Region == session.Region &&
                                p.InstanceType == session.InstanceType &&
                                p.TermType == "OnDemand" &&
                                (p.Unit == "Hrs" || p.Unit == "hours" || p.Unit == "hour" || p.Unit == "Second"))
                            .ToListAsync())
                        .Where(p => !ContainsAny(p.Description ?? string.Empty, "ImageBuilder", "AppBlockBuilder"))
                        .ToList();

        // The database filter runs first, then builder rows are dropped in memory by a
        // case-insensitive description test. An empty result stops the method here.
        if (!candidates.Any())
            throw new InvalidOperationException($"No compute price candidates found for {session.Region} / {session.InstanceType}.");

        // Highest score wins. Ties go to the most recent EffectiveDate.
        var computePrice = candidates
            .Select(p => new { Price = p, Score = ScoreCandidate(p, isWindows, isLinuxFamily, isMultiSession, fleetType) })
            .OrderByDescending(x => x.Score)
            .ThenByDescending(x => x.Price.EffectiveDate)
            .FirstOrDefault();

        // A negative best score means even the closest row conflicts with the fleet, so no price
        // is attached.
        if (computePrice is null || computePrice.Score < 0)
            throw new InvalidOperationException($"No suitable compute price match for {session.Region} / {session.InstanceType}.");

        var price = computePrice.Price;
        session.PriceId = price.Id;

        // --- 4) Compute cost: per-second units are billed on seconds, otherwise on hours ---
        decimal computeCost;
        // Unit "Second" in any casing bills per second. Every other accepted unit is treated as
        // hourly.
        if (price.Unit?.Equals("Second", StringComparison.OrdinalIgnoreCase) == true)
        {
            // A duration of 0.5 hours becomes 1800 seconds, so a rate of 0.0001 per second gives
            // 0.18.
            var seconds = (decimal)(session.DurationHours * 3600.0);
            computeCost = price.PricePerUnitUsd * seconds;
        }
        else
        {
            // A duration of 2.5 hours at 0.40 per hour gives 1.00.
            computeCost = price.PricePerUnitUsd * (decimal)session.DurationHours;
        }

        // --- 5) RDS User price (Users unit) only for Windows fleets ---
        Models.AppStreamPrice? rdsUser = null;
        if (isWindows)
        {
            // "Win-User" is a substring of "Win-User-Multi-Session". For single-session fleets the
            // extra clause below therefore drops the multi-session rows that the needle alone
            // would also match.
            var needle = isMultiSession ? "Win-User-Multi-Session" : "Win-User";
            // Stays null when no matching Users row exists, and the result then has no RDS user
            // price.
            rdsUser = await _db.AppStreamPricing
            .Where(p => p.Region == session.Region
                        && p.TermType == "OnDemand"
                        && p.Unit == "Users"
                        && p.UsageType.Contains(needle)
                        && (isMultiSession || !p.UsageType.Contains("Win-User-Multi-Session")))
                        .OrderByDescending(p => p.EffectiveDate)
            .FirstOrDefaultAsync();
        }

        // Cost is rounded to five decimals with decimal.Round's default midpoint-to-even rule.
        return new SessionPricingResult
        {
            ComputePrice = price,
            ComputeCostUsd = decimal.Round(computeCost, 5),
            RdsUserPrice = rdsUser,
            IsWindows = isWindows,
            IsMultiSession = isMultiSession,
            FleetType = fleetType,
            Platform = platform
        };
    }

    /// <summary>
    /// Case-insensitive substring test. Returns false for an empty or null input.
    /// </summary>
    private static bool ContainsAny(string s, params string[] needles)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (var n in needles)
            if (s.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Adds up weights for billing unit, multi-session wording, OS family, fleet-type tag and unit
    /// spelling. For example, an ELASTIC single-session Windows fleet and a "Second" row with
    /// "Elastic fleet ... Windows" tagged ELASTIC score 300+100+40+240+120+15 = 815.
    /// </summary>
    private static int ScoreCandidate(Models.AppStreamPrice p, bool isWindows, bool isLinuxFamily, bool isMultiSession, string fleetType)
    {
        var desc = p.Description ?? string.Empty;
        var unit = p.Unit ?? string.Empty;
        var fleet = p.FleetType ?? string.Empty;

        // Hard preference: ELASTIC -> Second, description containing "Elastic fleet"
        bool prefElastic = fleetType.Equals("ELASTIC", StringComparison.OrdinalIgnoreCase);
        // Comparisons here ignore case. Null fields were turned into empty strings above, so they
        // simply don't match.
        bool unitIsSecond = unit.Equals("Second", StringComparison.OrdinalIgnoreCase);

        bool descElasticFleet = ContainsAny(desc, "Elastic fleet");
        bool descFleetInstance = ContainsAny(desc, "Fleet instance", "FleetInstance");
        bool descMsw = ContainsAny(desc, "Multi-Session", "Multisession");

        bool descWindows = ContainsAny(desc, "Windows", "Microsoft");
        bool descLinux = ContainsAny(desc, "Linux", "Amazon Linux", "Red Hat", "Rocky");

        // Exclude builders entirely
        if (ContainsAny(desc, "ImageBuilder", "AppBlockBuilder")) return -9999;

        int score = 0;

        // STRONG preference based on ELASTIC vs non-Elastic
        if (prefElastic)
        {
            // We want "Elastic fleet x1.<size>"
            if (unitIsSecond) score += 300; else score -= 200; // Strongly disprefer hours in ELASTIC
            // An hourly row for an ELASTIC fleet starts at -200 and can still be outscored by a
            // per-second row.
            if (descElasticFleet) score += 100;
        }
        else
        {
            // For non-elastic, hours pricing is typical
            if (!unitIsSecond) score += 200; else score -= 150;
            // For non-elastic fleets an hourly row gets +200, a per-second row -150, and a "Fleet
            // instance" description +50 more.
            if (descFleetInstance) score += 50;
        }

        // Multi-session vs single-session nuance
        if (isMultiSession)
        {
            // For a multi-session fleet, a row lacking multi-session wording costs 60.
            if (descMsw) score += 160; else score -= 60;
        }
        else
        {
            // For a single-session fleet, multi-session wording costs 120 and its absence earns
            // 40.
            if (descMsw) score -= 120; else score += 40;
        }

        // OS family matching
        if (isWindows)
        {
            // A description naming both families gets +240 and -240, which cancel out.
            if (descWindows) score += 240;
            if (descLinux) score -= 240;
            if (!descWindows && !descLinux) score += 30;
        }
        // isLinuxFamily is always the opposite of isWindows, so exactly one of these two OS blocks
        // runs.
        if (isLinuxFamily)
        {
            if (descLinux) score += 240;
            if (descWindows) score -= 240;
            if (!descWindows && !descLinux) score += 10; // unlikely, but allow
        }

        // Prefer exact fleet type tag if available
        if (!string.IsNullOrWhiteSpace(fleet))
        {
            // A row without a FleetType tag is neither rewarded nor penalised. A tag that differs
            // from the fleet's type costs 60.
            if (fleet.Equals(fleetType, StringComparison.OrdinalIgnoreCase)) score += 120;
            else score -= 60;
        }

        // Small bonus for the common unit spellings
        if (unit.Equals("Hrs", StringComparison.OrdinalIgnoreCase) ||
            unit.Equals("hours", StringComparison.OrdinalIgnoreCase) ||
            unit.Equals("Second", StringComparison.OrdinalIgnoreCase))
        {
            // Among the accepted units, lowercase "hour" alone misses this bonus.
            score += 15;
        }

        return score;
    }

    /// <summary>
    /// Everything the pricing pass found. RdsUserPrice is the only optional member.
    /// </summary>
    public sealed class SessionPricingResult
    {
        public required Models.AppStreamPrice ComputePrice { get; init; }
        public required decimal ComputeCostUsd { get; init; }
        public Models.AppStreamPrice? RdsUserPrice { get; init; }
        public required bool IsWindows { get; init; }
        public required bool IsMultiSession { get; init; }
        public required string FleetType { get; init; }
        public required string Platform { get; init; }
    }
}
