/*
 * Narrows a directory query to what a named admin may see: an unknown user gets an empty query, a
 * SuperAdmin role gets it unfiltered, and otherwise the admin's Directory role claims limit it by
 * DirectoryId.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;

namespace Services.Facades;

public class DirectoryRoleFilter
{
    private readonly WsmContext _db;

    public DirectoryRoleFilter(WsmContext db)
    {
        _db = db;
    }

    public IQueryable<Models.Directory> FilterQuery(
        IQueryable<Models.Directory> query,
        string adminName)
    {
        // FirstOrDefault yields Guid.Empty when no user has this name, which the next check treats
        // as unknown.
        var userId = _db.Users
            .Where(x => x.UserName == adminName)
            .Select(x => x.Id)
            .FirstOrDefault();

        if (userId == Guid.Empty)
            return query.Where(x => false);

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
        // Lookups by claim type ignore case, and each type's values are deduplicated.
        IReadOnlyDictionary<string, List<string>> claimsByType = roleClaims
            .GroupBy(rc => rc.ClaimType)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.ClaimValue).Distinct().ToList(),
                StringComparer.OrdinalIgnoreCase);

        // With no Directory claim, or an empty one, the query passes through unfiltered.
        if (claimsByType.TryGetValue("Directory", out var directories) &&
            directories.Any())
        {
            query = query.Where(x =>
                directories.Contains(x.DirectoryId));
        }
        return query;
    }



}
