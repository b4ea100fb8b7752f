/*
 * Reads and writes post-provisioning package rows for one account, creating and disposing a
 * separate context from the factory in each call, so no tracked state is shared between calls.
 * Reads project rows into a list DTO or a detail DTO. Create and update first reject a Name and
 * Version pair already used in the account, then copy the DTO onto the entity through Apply and
 * save. Every query filters by accountId, so a package that belongs to another account reads as
 * not found.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;

namespace Services;

public class PostProvisioningPackageService : IPostProvisioningPackageService
{
    private readonly IDbContextFactory<WsmContext> _contextFactory;

    public PostProvisioningPackageService(IDbContextFactory<WsmContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IReadOnlyList<PostProvisioningPackageListItemDto>> GetPackagesAsync(
        string accountId,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Enabled packages come first because true sorts after false and the order is descending.
        // Rows with the same name show the most recently updated first. Both enums are returned as
        // their member names through ToString.
        return await db.PostProvisioningPackages
            .AsNoTracking()
            .Where(x => x.AccountId == accountId)
            .OrderByDescending(x => x.IsEnabled)
            .ThenBy(x => x.Name)
            .ThenByDescending(x => x.UpdatedUtc)
            .Select(x => new PostProvisioningPackageListItemDto
            {
                Id = x.Id,
                Name = x.Name,
                Version = x.Version,
                InstallerType = x.InstallerType.ToString(),
                DetectMode = x.DetectMode.ToString(),
                IsEnabled = x.IsEnabled,
                UpdatedUtc = x.UpdatedUtc
            })
            .ToListAsync(ct);
    }

    public async Task<ServiceResult<PostProvisioningPackageDto>> GetPackageAsync(
        string accountId,
        Guid id,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Matching on both account and id means an id from another account gets the same failure
        // as an id that does not exist.
        var row = await db.PostProvisioningPackages
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.AccountId == accountId && x.Id == id, ct);

        if (row is null)
            return ServiceResult<PostProvisioningPackageDto>.Fail("Package not found.");

        return ServiceResult<PostProvisioningPackageDto>.Ok(ToDto(row));
    }

    public async Task<ServiceResult<Guid>> CreatePackageAsync(
        string accountId,
        PostProvisioningPackageDto dto,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Uniqueness holds per account only, so the same Name and Version may exist under a
        // different accountId.
        var exists = await db.PostProvisioningPackages
            .AsNoTracking()
            .AnyAsync(x =>
                x.AccountId == accountId &&
                x.Name == dto.Name &&
                x.Version == dto.Version, ct);

        if (exists)
            return ServiceResult<Guid>.Fail("A package with the same Name and Version already exists.");

        var utcNow = DateTime.UtcNow;

        // Id, account and both timestamps are set here and Apply never touches them, so the DTO
        // cannot choose the new row's id or account.
        var entity = new PostProvisioningPackage
        {
            Id = Guid.NewGuid(),
            AccountId = accountId,
            CreatedUtc = utcNow,
            UpdatedUtc = utcNow
        };

        // Apply throws if the InstallerType or DetectMode text matches no enum member, and nothing
        // has been added or saved at that point.
        Apply(dto, entity);

        db.PostProvisioningPackages.Add(entity);
        await db.SaveChangesAsync(ct);

        return ServiceResult<Guid>.Ok(entity.Id);
    }

    public async Task<ServiceResult> UpdatePackageAsync(
        string accountId,
        PostProvisioningPackageDto dto,
        CancellationToken ct = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // Unlike the other queries, this one loads with tracking, so SaveChangesAsync detects and
        // writes the changes Apply makes without an explicit Update call.
        var entity = await db.PostProvisioningPackages
            .FirstOrDefaultAsync(x => x.AccountId == accountId && x.Id == dto.Id, ct);

        if (entity is null)
            return ServiceResult.Fail("Package not found.");

        // Excluding dto.Id lets a package keep its own Name and Version. Only a different row with
        // the same pair blocks the save.
        var duplicateExists = await db.PostProvisioningPackages
            .AsNoTracking()
            .AnyAsync(x =>
                x.AccountId == accountId &&
                x.Id != dto.Id &&
                x.Name == dto.Name &&
                x.Version == dto.Version, ct);

        if (duplicateExists)
            return ServiceResult.Fail("Another package with the same Name and Version already exists.");

        Apply(dto, entity);
        // CreatedUtc keeps its stored value, so only UpdatedUtc changes on each edit.
        entity.UpdatedUtc = DateTime.UtcNow;

        await db.SaveChangesAsync(ct);
        return ServiceResult.Ok();
    }

    /// <summary>
    /// Copies every column into the detail DTO and turns both enums into their member names, which
    /// Apply can parse back.
    /// </summary>
    private static PostProvisioningPackageDto ToDto(PostProvisioningPackage e)
    {
        return new PostProvisioningPackageDto
        {
            Id = e.Id,
            AccountId = e.AccountId,
            Name = e.Name,
            Version = e.Version,

            InstallerType = e.InstallerType.ToString(),
            BucketName = e.BucketName,
            ObjectKey = e.ObjectKey,
            SilentArgs = e.SilentArgs,
            MsiArgs = e.MsiArgs,

            DetectMode = e.DetectMode.ToString(),
            DetectFilePath = e.DetectFilePath,
            DetectMsiProductCode = e.DetectMsiProductCode,
            DetectRegPath = e.DetectRegPath,
            DetectRegName = e.DetectRegName,
            DetectRegExpected = e.DetectRegExpected,

            ExpectedSha256 = e.ExpectedSha256,
            IsEnabled = e.IsEnabled,

            CreatedUtc = e.CreatedUtc,
            UpdatedUtc = e.UpdatedUtc
        };
    }

    /// <summary>
    /// Name, Version, BucketName and ObjectKey are trimmed without a null check, so the DTO must
    /// supply them. Each optional field becomes null when it is empty or whitespace, so blank input
    /// is never stored as an empty string. Enum text is parsed case-insensitively, so any casing of
    /// a member name is accepted.
    /// </summary>
    private static void Apply(PostProvisioningPackageDto dto, PostProvisioningPackage e)
    {
        e.Name = dto.Name.Trim();
        e.Version = dto.Version.Trim();

        e.InstallerType = Enum.Parse<InstallerType>(dto.InstallerType, true);
        e.BucketName = dto.BucketName.Trim();
        // Leading slashes are removed after trimming, so " /installers/app.msi" is stored as
        // "installers/app.msi" and "//a" as "a".
        e.ObjectKey = dto.ObjectKey.Trim().TrimStart('/');
        e.SilentArgs = string.IsNullOrWhiteSpace(dto.SilentArgs) ? null : dto.SilentArgs.Trim();
        e.MsiArgs = string.IsNullOrWhiteSpace(dto.MsiArgs) ? null : dto.MsiArgs.Trim();

        e.DetectMode = Enum.Parse<DetectMode>(dto.DetectMode, true);
        e.DetectFilePath = string.IsNullOrWhiteSpace(dto.DetectFilePath) ? null : dto.DetectFilePath.Trim();
        e.DetectMsiProductCode = string.IsNullOrWhiteSpace(dto.DetectMsiProductCode) ? null : dto.DetectMsiProductCode.Trim();
        e.DetectRegPath = string.IsNullOrWhiteSpace(dto.DetectRegPath) ? null : dto.DetectRegPath.Trim();
        e.DetectRegName = string.IsNullOrWhiteSpace(dto.DetectRegName) ? null : dto.DetectRegName.Trim();
        e.DetectRegExpected = string.IsNullOrWhiteSpace(dto.DetectRegExpected) ? null : dto.DetectRegExpected.Trim();

        e.ExpectedSha256 = string.IsNullOrWhiteSpace(dto.ExpectedSha256) ? null : dto.ExpectedSha256.Trim();
        e.IsEnabled = dto.IsEnabled;
    }
}
