using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Helpers;

public static class WorkspaceProvisioningBalancer
{
    /// <summary>
    /// Free address count for one directory. Balance ignores entries with a blank ID or no free
    /// addresses.
    /// </summary>
    public sealed record DirectoryCapacity(string DirectoryId, int AvailableIps);

    /// <summary>
    /// Decide per-directory allocations so the mix is as mixed as the inventory allows.
    /// Phase 1: proportional-to-capacity allocation in descending remainder order,
    ///          each directory capped at its available capacity.
    /// Phase 2 (fair front): if <paramref name="maxShare"/> &lt; 1 and &gt;1 directories,
    ///          enforce a hard ceiling of ceil(total*maxShare) per directory by moving
    ///          workspaces from over-limit directories into under-filled ones.
    ///          Stops when hard constraints make further change impossible.
    /// </summary>
    /// <param name="directories">Per-directory free IP count, in the caller's preferred priority order.</param>
    /// <param name="workspacesToProvision">Total workspaces to place.</param>
    /// <param name="maxShare">
    /// Max fraction of total for any single directory during rebalancing.
    /// 1.0 = no fairness pass, pure capacity-first.
    /// 0.75 (default) caps any directory at ceil(total*0.75), as far as capacity allows.
    /// </param>
    public static Dictionary<string, int> Balance(
        IReadOnlyCollection<DirectoryCapacity> directories,
        int workspacesToProvision,
        double maxShare = 0.75)
    {
        if (directories is null)
            throw new ArgumentNullException(nameof(directories));
        if (workspacesToProvision < 0)
            throw new ArgumentOutOfRangeException(nameof(workspacesToProvision));
        if (maxShare <= 0d || maxShare > 1d)
            throw new ArgumentOutOfRangeException(nameof(maxShare));

        // IDs are trimmed and must stay unique ignoring case, or the dictionaries built below
        // throw on the duplicate key.
        var dirs = directories
            .Where(d => !string.IsNullOrWhiteSpace(d.DirectoryId))
            .Select(d => new DirectoryCapacity(d.DirectoryId.Trim(), Math.Max(0, d.AvailableIps)))
            .Where(d => d.AvailableIps > 0)
            .ToList();

        if (workspacesToProvision == 0 || dirs.Count == 0)
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        int totalCapacity = dirs.Sum(d => d.AvailableIps);
        // After this check every workspace fits, so the leftover pass below has room for all of
        // them.
        if (workspacesToProvision > totalCapacity)
            throw new InvalidOperationException(
                $"Insufficient capacity: need {workspacesToProvision}, have {totalCapacity} across {dirs.Count} directories.");

        // ---- Phase 1: proportional allocation, capped at capacity, remainder-ordered ----
        Dictionary<string, int> result;
        if (dirs.Count == 1)
        {
            result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                [dirs[0].DirectoryId] = workspacesToProvision
            };
            return result;
        }

        var items = dirs.Select(d =>
        {
            // Example: capacities 5, 3, 2 and 7 workspaces give 3.5, 2.1, 1.4. Floors 3, 2, 1
            // leave one, which goes to the 0.5 remainder, giving 4, 2, 1.
            double exact = (double)workspacesToProvision * d.AvailableIps / totalCapacity;
            int floor = (int)Math.Floor(exact);
            double remainder = exact - floor;
            return new { d.DirectoryId, Capacity = d.AvailableIps, Exact = exact, Floor = floor, Remainder = remainder };
        }).ToList();

        result = items.ToDictionary(
            x => x.DirectoryId,
            x => Math.Min(x.Floor, x.Capacity),
            StringComparer.OrdinalIgnoreCase);

        int allocated = result.Values.Sum();
        int remaining = workspacesToProvision - allocated;

        // Ties on remainder go to the larger directory. One directory may take several leftovers
        // if its headroom allows.
        foreach (var item in items.OrderByDescending(i => i.Remainder).ThenByDescending(i => i.Capacity))
        {
            if (remaining == 0)
                break;
            int headroom = item.Capacity - result[item.DirectoryId];
            if (headroom <= 0)
                continue;
            int give = Math.Min(headroom, remaining);
            result[item.DirectoryId] += give;
            remaining -= give;
        }

        // ---- Phase 2: fairness via targeted moves ----
        if (maxShare < 1d && dirs.Count > 1)
        {
            // Example: 10 workspaces at 0.75 give a limit of ceil(7.5) = 8.
            int hardLimit = (int)Math.Ceiling(workspacesToProvision * maxShare);
            bool changed;
            do
            {
                changed = false;
                var overLimit = result
                    .Select(kvp => new { Dir = kvp.Key, Count = kvp.Value })
                    .Where(x => x.Count > hardLimit)
                    .OrderByDescending(x => x.Count)
                    .ToList();
                if (overLimit.Count == 0)
                    break;

                var dirCaps = dirs.ToDictionary(d => d.DirectoryId, d => d.AvailableIps, StringComparer.OrdinalIgnoreCase);

                foreach (var o in overLimit)
                {
                    while (result[o.Dir] > hardLimit)
                    {
                        // Moves one workspace at a time to the least-filled directory that is
                        // still below both the limit and its own capacity.
                        var receiver = result
                            .Select(kvp => new { Dir = kvp.Key, Count = kvp.Value })
                            .Where(x =>
                                x.Dir != o.Dir &&
                                x.Count < hardLimit &&
                                x.Count < dirCaps[x.Dir])
                            .OrderBy(x => x.Count)
                            .FirstOrDefault();

                        // With no receiver the directory stays over the limit. Capacities 9 and 1
                        // with 8 workspaces end at 7 and 1 against a limit of 6.
                        if (receiver is null)
                            break;

                        result[o.Dir] -= 1;
                        result[receiver.Dir] += 1;
                        changed = true;
                    }
                }
            }
            while (changed);
        }

        // Directories given nothing are left out of the result.
        return result.Where(kvp => kvp.Value > 0)
                     .ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
    }
}
