/*
 * Restricts a DirectoryWorkspace query to the rows a named admin may see, using the same steps as
 * the directory filter: an unknown user gets an empty query, a SuperAdmin gets every row, and
 * otherwise Directory, Region and Account role claims each add their own filter.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;

namespace Services.Facades;

public class DirectoryWorkspaceRoleFilter
{
    private readonly WsmContext _db;

    public DirectoryWorkspaceRoleFilter(WsmContext db)
    {
        _db = db;
    }

    public IQueryable<DirectoryWorkspace> FilterQuery(
        IQueryable<DirectoryWorkspace> query,
        string adminName)
    {
        var userId = _db.Users
            .Where(x => x.UserName == adminName)
            .Select(x => x.Id)
            .FirstOrDefault();

        if (userId == Guid.Empty)
            return query.Where(x => false);

        // The role ids are loaded into a list first, so the later Contains calls compare against a
        // fixed set.
        var userRoleIds = _db.UserRoles
            .Where(ur => ur.UserId == userId)
            .Select(ur => ur.RoleId)
            .ToList();

        var isSuperAdmin = _db.Roles.Any(r =>
            r.Name == "SuperAdmin" &&
            userRoleIds.Contains(r.Id));

        if (isSuperAdmin)
            return query;

        var roleClaims = _db.RoleClaims
           .Where(rc => userRoleIds.Contains(rc.RoleId))
           .ToList();
        IReadOnlyDictionary<string, List<string>> claimsByType = roleClaims
            .GroupBy(rc => rc.ClaimType)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.ClaimValue).Distinct().ToList(),
                StringComparer.OrdinalIgnoreCase);

        // The filters combine with AND: a row must match every claim type the admin has, and a
        // type with no claims sets no limit; for example, Directory {d1} with Region {eu} keeps
        // only d1 rows in eu.
        if (claimsByType.TryGetValue("Directory", out var directories) &&
            directories.Any())
        {
            query = query.Where(x =>
                directories.Contains(x.DirectoryId));
        }

        if (claimsByType.TryGetValue("Region", out var regions) &&
            regions.Any())
        {
            query = query.Where(x =>
                regions.Contains(x.Region));
        }

        if (claimsByType.TryGetValue("Account", out var accounts) &&
            accounts.Any())
        {
            query = query.Where(x =>
                accounts.Contains(x.Account));
        }

        return query;
    }

}
