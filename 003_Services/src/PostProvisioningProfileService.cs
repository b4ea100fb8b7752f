/*
 * Manages post-provisioning profiles for one account, where each profile holds an ordered list of
 * that account's packages. Listing counts each profile's package links, and the picker offers
 * enabled packages as "Name Version" labels. Creation validates the request, confirms every chosen
 * package belongs to the account, then saves the profile and its links together. Each call opens
 * and disposes its own context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;

namespace Services;

public class PostProvisioningProfileService : IPostProvisioningProfileService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;

    public PostProvisioningProfileService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<PostProvisioningProfileListItemDto>> GetProfilesAsync(
        string accountId,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Enabled profiles are listed first, then sorted by name. PackageCount is computed inside
        // the query from the link rows, so no profile's links are loaded.
        return await db.PostProvisioningProfiles
            .AsNoTracking()
            .Where(x => x.AccountId == accountId)
            .OrderByDescending(x => x.IsEnabled)
            .ThenBy(x => x.Name)
            .Select(x => new PostProvisioningProfileListItemDto
            {
                Id = x.Id,
                Name = x.Name,
                IsEnabled = x.IsEnabled,
                PackageCount = x.ProfilePackages.Count,
                UpdatedUtc = x.UpdatedUtc
            })
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<(Guid Id, string Name)>> GetPackagesForPickerAsync(
        string accountId,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Disabled packages are left out, and the label is built in the query so only Id and the
        // text are read. The rows are turned into tuples only after ToListAsync, because
        // expression trees cannot contain tuple literals.
        var rows = await db.PostProvisioningPackages
            .AsNoTracking()
            .Where(x => x.AccountId == accountId && x.IsEnabled)
            .OrderBy(x => x.Name)
            .ThenBy(x => x.Version)
            .Select(x => new
            {
                x.Id,
                Display = x.Name + " " + x.Version
            })
            .ToListAsync(ct);

        return rows.Select(x => (x.Id, x.Display)).ToList();
    }

    public async Task<ServiceResult<Guid>> CreateProfileAsync(
        string accountId,
        CreateProfileRequest req,
        CancellationToken ct = default)
    {
        // Both request checks run before any context is opened, so invalid input causes no
        // database work.
        if (string.IsNullOrWhiteSpace(req.Name))
            return ServiceResult<Guid>.Fail("Profile name is required.");

        if (req.PackageIds is null || req.PackageIds.Count == 0)
            return ServiceResult<Guid>.Fail("Select at least one package.");

        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        var exists = await db.PostProvisioningProfiles
            .AsNoTracking()
            .AnyAsync(x => x.AccountId == accountId && x.Name == req.Name, ct);

        if (exists)
            return ServiceResult<Guid>.Fail("A profile with this name already exists.");

        // Duplicates are removed before counting so that a repeated id cannot make the counts
        // differ. For example, ids [A, A] give one requested id and one owned row, and the check
        // passes.
        var requestedPackageIds = req.PackageIds.Distinct().ToList();

        // Counting the rows that match both the account and the id list checks ownership in one
        // query. A missing id or another account's id leaves the count short: three requested and
        // two found fails. Disabled packages still count here, unlike in the picker.
        var ownedPackageCount = await db.PostProvisioningPackages
            .AsNoTracking()
            .CountAsync(x => x.AccountId == accountId && requestedPackageIds.Contains(x.Id), ct);

        if (ownedPackageCount != requestedPackageIds.Count)
            return ServiceResult<Guid>.Fail("One or more selected packages were not found.");

        var utcNow = DateTime.UtcNow;

        var profile = new PostProvisioningProfile
        {
            Id = Guid.NewGuid(),
            AccountId = accountId,
            Name = req.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(req.Description) ? null : req.Description.Trim(),
            IsEnabled = req.IsEnabled,
            CreatedUtc = utcNow,
            UpdatedUtc = utcNow
        };

        // SortOrder is the 1-based position in the de-duplicated list, so the first id gets 1 and
        // the third gets 3.
        for (var i = 0; i < requestedPackageIds.Count; i++)
        {
            profile.ProfilePackages.Add(new PostProvisioningProfilePackage
            {
                Id = Guid.NewGuid(),
                ProfileId = profile.Id,
                PackageId = requestedPackageIds[i],
                SortOrder = i + 1,
                CreatedUtc = utcNow
            });
        }

        // Adding the profile also adds the link rows in its ProfilePackages collection, so one
        // SaveChangesAsync writes the profile and all of its links.
        db.PostProvisioningProfiles.Add(profile);
        await db.SaveChangesAsync(ct);

        return ServiceResult<Guid>.Ok(profile.Id);
    }
}
