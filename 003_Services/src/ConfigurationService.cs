/*
 * Stores and reads portal configuration rows through Entity Framework, and tests and changes
 * WorkSpaces directory settings through the AWS SDK. Every database method opens its own
 * short-lived context from the factory and disposes it before returning, so no tracked entities
 * carry over between calls. Most members are one-step adds, lookups, updates and removals. Update
 * methods attach the caller's detached entity as Modified. SetAutoProvisionDirectories reconciles
 * directory links by toggling an Enabled flag rather than deleting rows. GetPercentageSqlFree
 * estimates data-file headroom from SQL Server catalog views, and the Active Directory and Global
 * Accelerator methods call the WorkSpaces API, assuming a role for accounts that are not the
 * master account.
 */
using Amazon;
using Amazon.DirectoryService;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Enums;
using Models.Status;
using Services.AmazonWsm;
using Services.Validators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static System.Collections.Specialized.BitVector32;
using Directory = Models.Directory;

namespace Services;

/// <summary>
/// Holds no state besides the two injected dependencies, so calls do not depend on each other's
/// order.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    public ConfigurationService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService )
    {
        _contextFactory = contextFactory;
        _amazonCoreService = amazonCoreService;
    }
    /// <summary>
    /// Used for the Active Directory user and computer tests, listing directories, assuming roles
    /// in member accounts and writing log lines to a file.
    /// </summary>
    private IAmazonCoreService _amazonCoreService { get; set; }
    private IDbContextFactory<WsmContext> _contextFactory { get; set; }

    /// <summary>
    /// Returns the same instance it was given, so the caller sees any store-generated values EF
    /// writes back during the save.
    /// </summary>
    public async Task<AutoProvision> AddAutoProvisionProfile(AutoProvision profile)
    {
        using var db = _contextFactory.CreateDbContext();
        await db.AutoProvision.AddAsync(profile);
        await db.SaveChangesAsync();
        return profile;
    }

/// <summary>
/// Makes the enabled directory links for profile id match the given list, using soft deletes. For
/// example, with existing rows d-1 enabled and d-2 disabled, the input [" d-2 ", "d-3", "D-1"]
/// re-enables d-2, inserts d-3, and leaves d-1 untouched because matching ignores case.
/// </summary>
public async Task SetAutoProvisionDirectories(int id, List<string> directories)
{
    // A null list is treated as empty, so the disable pass below turns off every enabled row for
    // the profile.
    directories ??= new();

    // Normalizes the input by dropping blank entries, trimming, and collapsing case-insensitive
    // duplicates. The first spelling seen is kept.
    var desired = directories
        .Where(d => !string.IsNullOrWhiteSpace(d))
        .Select(d => d.Trim())
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    using var db = _contextFactory.CreateDbContext();

    // Loads rows for the profile whether enabled or not, so a disabled link can be revived instead
    // of inserted twice.
    var existing = await db.AutoProvisionDirectories
        .Where(x => x.AutoProvisionId == id)
        .ToListAsync();

    // One timestamp is shared by every row touched in this pass.
    var now = DateTime.UtcNow;

    // Indexes the rows by directory id, putting null ids under the empty key. When several rows
    // share a key regardless of case, only the first is used by the enable pass.
    var byDir = existing
        .GroupBy(x => (x.DirectoryId ?? string.Empty), StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

    foreach (var dirId in desired)
    {
        // A desired id with no existing row becomes a new enabled row; an existing disabled row is
        // re-enabled, and an enabled one is left as is.
        if (!byDir.TryGetValue(dirId, out var row))
        {
            db.Add(new AutoProvisionDirectory
            {
                AutoProvisionId = id,
                DirectoryId = dirId,
                Enabled = true,
                UpdateTime = now
            });
        }
        else if (!row.Enabled)
        {
            row.Enabled = true;
            row.UpdateTime = now;
        }
    }

    // Disables each enabled row whose trimmed id is not in the desired set. Because blank ids
    // never enter that set, an enabled row with a null or blank id is always disabled.
    foreach (var row in existing)
    {
        var dirId = (row.DirectoryId ?? string.Empty).Trim();
        if (!desired.Contains(dirId) && row.Enabled)
        {
            row.Enabled = false;
            row.UpdateTime = now;
        }
    }

    // HasChanges runs change detection and skips the database round trip when the lists already
    // matched.
    if (!db.ChangeTracker.HasChanges()) return;
     await db.SaveChangesAsync();
}
    /// <summary>
    /// Returns only enabled links; no ordering is applied.
    /// </summary>
    public async Task<List<string>> GetAutoProvisionDirectories(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.AutoProvisionDirectories
                   .Where(x => x.AutoProvisionId == id && x.Enabled == true)
                   .Select(x => x.DirectoryId)
                   .ToListAsync();
    }

    public async Task AddAwsAccount(AWSAccount account)
    {
        using var db = _contextFactory.CreateDbContext();
        db.AWSAccounts.Add(account);
        await db.SaveChangesAsync();
    }

    public async Task AddConfiguration(PortalConfiguration configuration)
    {
        await using var db = _contextFactory.CreateDbContext();
        db.PortalConfiguration.Add(configuration);
        await db.SaveChangesAsync();

    }

    public async Task<CustomPassword> AddCustomPassword(CustomPassword customPassword)
    {
        using var db = _contextFactory.CreateDbContext();
        db.CustomPasswords.Add(customPassword);
        await db.SaveChangesAsync();
        return customPassword;
    }

    public async Task AddCustomSettings(CustomSettings configuration)
    {
        await using var db = _contextFactory.CreateDbContext();
        db.CustomSettings.Add(configuration);
        await db.SaveChangesAsync();
    }

    public async Task<DirectoryAccount> AddDirectoryAccount(DirectoryAccount directoryAccount)
    {
        using var db = _contextFactory.CreateDbContext();
        db.DirectoryAccounts.Add(directoryAccount);
        await db.SaveChangesAsync();
        return directoryAccount;
    }

    public async Task AddProfileTag(AutoProvisionTag autoProvisionTag)
    {
        using var db = _contextFactory.CreateDbContext();
        db.AutoProvisionTags.Add(autoProvisionTag);
        await db.SaveChangesAsync();
    }

    public async Task<TagName> AddTagName(TagName tagName)
    {
        using var db = _contextFactory.CreateDbContext();
        db.TagNames.Add(tagName);
        await db.SaveChangesAsync();
        return tagName;
    }

    public async Task<TagValue> AddTagValue(TagValue tagValue)
    {
        using var db = _contextFactory.CreateDbContext();
        db.TagValues.Add(tagValue);
        await db.SaveChangesAsync();
        return tagValue;
    }

    /// <summary>
    /// Loads the row first so the context tracks it before Remove; the same load-then-remove
    /// pattern is used by every Remove method below.
    /// </summary>
    public async Task DeleteCustomPassword(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var customPassword = await db.CustomPasswords.FirstOrDefaultAsync(x => x.Id == id);
        db.CustomPasswords.Remove(customPassword);
        await db.SaveChangesAsync();
    }

    public async Task<AutoProvision> GetAutoProvisionProfile(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.AutoProvision.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<AutoProvision>> GetAutoProvisionProfiles()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.AutoProvision.ToListAsync();
    }

    /// <summary>
    /// Builds one query that projects each profile into a DTO and embeds a correlated count of
    /// workspaces whose ApProfileId equals the profile id. The (int?) cast lets the key be compared
    /// with the nullable column. AsNoTracking is used because the results are read-only.
    /// </summary>
    public async Task<List<AutoProvisionProfileDto>> GetAutoProvisionList()
    {
        await using var db = await _contextFactory.CreateDbContextAsync();

        return await db.AutoProvision
            .AsNoTracking()
            .Select(profile => new AutoProvisionProfileDto
            {
                Id = profile.Id,
                GroupName = profile.GroupName,
                AccountId = profile.AccountId,
                DirectoryId = profile.DirectoryId,
                BundleId = profile.BundleId,
                Region = profile.Region,
                Mode = profile.Mode,
                EnableProfile = profile.EnableProfile,
                EncryptRoot = profile.EncryptRoot,
                EncryptUser = profile.EncryptUser,
                TerminateOnGroupRemoval = profile.TerminateOnGroupRemoval,
                ProvisionedWorkspaceCount = db.DirectoryWorkspaces.Count(workspace => workspace.ApProfileId == (int?)profile.Id)
            })
            .ToListAsync();
    }
    public async Task<List<AutoProvisionTag>> GetAutoProvisionTags(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.AutoProvisionTags.Where(x => x.ProfileId == id).ToListAsync();
    }

    public async Task<AWSAccount> GetAwsAccount(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.AWSAccounts.FirstOrDefaultAsync(x => x.Id == id);
    }

    /// <summary>
    /// Synchronous lookup by the account number string rather than by the primary key.
    /// </summary>
    public AWSAccount GetAwsAccount(string accountId)
    {
        using var db = _contextFactory.CreateDbContext();
        return db.AWSAccounts.FirstOrDefault(x => x.AccountId == accountId);

   
    }

    /// <summary>
    /// Treats the table as holding one row and returns whichever row the database yields first, or
    /// null if it is empty.
    /// </summary>
    public async Task<PortalConfiguration> GetConfiguration()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.PortalConfiguration.FirstOrDefaultAsync();
    }

    /// <summary>
    /// True when at least one AWS account has CostOptimizer switched on.
    /// </summary>
    public bool GetCOInUse()
    {
        using var db = _contextFactory.CreateDbContext();
        return db.AWSAccounts.Any(x => x.CostOptimizer == true);
    }

    /// <summary>
    /// Filters to cost-optimizer accounts in the database, loads them, and returns true if any has
    /// DryRun set. It returns false when no account uses the cost optimizer.
    /// </summary>
    public bool GetDryRunMode()
    {
        using var db = _contextFactory.CreateDbContext();
        return db.AWSAccounts.Where(x => x.CostOptimizer == true).ToList().Any(x => x.DryRun == true);
        
    }

    /// <summary>
    /// Returns data-file size, usage and headroom for the current SQL Server database. The result
    /// is null both when the query yields no row and when any exception is thrown.
    /// </summary>
    public async Task<DatabaseDiskspaceResponse?> GetPercentageSqlFree()
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();

            // Reads only ROWS (data) files. Sizes are stored in 8 KB pages, so dividing by 128
            // gives MB; 12,800 pages, for instance, is 100.0 MB. SUM skips NULL, so SumMaxSizeMB
            // covers only capped files, which is why HasUnlimited is returned alongside it.
            var query = @"
WITH file_stats AS (
    SELECT
        DB_NAME() AS DatabaseName,
        CAST(SERVERPROPERTY('ProductVersion') AS varchar(50))  AS SqlVersion,
        CAST(SERVERPROPERTY('Edition')        AS varchar(100)) AS SqlEdition,
        df.file_id,
        df.name,
        df.type_desc,
        sizeMB      = CONVERT(decimal(18,1), df.size / 128.0),
        usedMB      = CONVERT(decimal(18,1), FILEPROPERTY(df.name, 'SpaceUsed') / 128.0),
        max_size    = df.max_size,               -- pages; -1 = unlimited
        growth      = df.growth,                 -- 0 = autogrowth disabled
        is_percent_growth = df.is_percent_growth
    FROM sys.database_files df
    WHERE df.type_desc = 'ROWS'
),
agg AS (
    SELECT
        DatabaseName       = MAX(DatabaseName),
        SqlVersion         = MAX(SqlVersion),
        SqlEdition         = MAX(SqlEdition),
        CurrentSizeMB      = SUM(sizeMB),
        UsedMB             = SUM(usedMB),
        FreeMB             = SUM(sizeMB - usedMB),
        SumMaxSizeMB       = SUM(CASE WHEN max_size = -1 THEN NULL ELSE CONVERT(decimal(18,1), max_size / 128.0) END),
        HasUnlimited       = MAX(CASE WHEN max_size = -1 THEN 1 ELSE 0 END),
        AutoGrowthEnabled  = MAX(CASE WHEN growth > 0 THEN 1 ELSE 0 END)
    FROM file_stats
)
SELECT * FROM agg;";

            // SqlQueryRaw maps the result columns onto FileSpaceRow by name; the aggregate
            // produces a single row.
            var row = (await db.Database.SqlQueryRaw<FileSpaceRow>(query).ToListAsync()).FirstOrDefault();
            if (row is null) return null;

            // --- Determine if we can reliably compute headroom to an effective cap ---
            bool isExpress = (row.SqlEdition ?? string.Empty)
                .IndexOf("Express", StringComparison.OrdinalIgnoreCase) >= 0;

            // Current sizes / usage
            decimal currentMB = (decimal)row.CurrentSizeMB;
            // Express editions are detected by a case-insensitive search for "Express" in the
            // edition string.
            decimal usedMB = (decimal)row.UsedMB;

            // Effective cap (MB):
            // - Express: 10 GB (10,240 MB)
            // - Non-Express:
            //      • If no file has MAXSIZE = UNLIMITED (-1): cap = SUM(MAXSIZE) across ROWS files
            //      • Else if growth is disabled: cap = current size
            //      • Else: effective cap cannot be determined deterministically -> treat EffectiveCapMB as null
            decimal? effectiveCapMB =
                isExpress
                    ? 10240m
                    : (row.HasUnlimited == 0
                        ? row.SumMaxSizeMB              // may be null if sum couldn’t be computed
                        : (row.AutoGrowthEnabled == 0   // unlimited present, but growth disabled => headroom in current size
                            ? currentMB
                            : null));                   // unlimited present AND growth enabled => indeterminate cap

            // Compute FreeToCapMB and PctFreeToCap only when we have a valid numeric cap
            decimal? freeToCapMB = null;
            decimal? pctFreeToCap = null;
            // Headroom is computed only for a positive cap, which also prevents dividing by zero.
            // A null or zero cap leaves both values null.
            if (effectiveCapMB is > 0)
            {
                // Clamps the result to zero when used space exceeds the cap, for example when
                // files have grown past the summed MAXSIZE.
                freeToCapMB = Math.Max(0, effectiveCapMB.Value - usedMB);
                // Worked example: cap 10,240 MB and 9,500 MB used give 740 MB free and about 7.23
                // percent, which is below the 10 percent threshold and sets HasWarning.
                pctFreeToCap = (freeToCapMB.Value / effectiveCapMB.Value) * 100m;
            }

            // Percent free inside current files (optional diagnostic)
            decimal? pctFreeInFiles = currentMB > 0 ? (decimal)(row.FreeMB / currentMB * 100m) : null;

            // Warning threshold
            bool hasWarning = (pctFreeToCap is not null) && (pctFreeToCap.Value < 10m);

            // FreeMb and CurrentMb are returned even when the cap cannot be determined, so the
            // percent free inside the current files is still available.
            return new DatabaseDiskspaceResponse
            {
                HasWarning = hasWarning,
                PctFreeToCap = pctFreeToCap,                        // null if cap indeterminate
                FreeToCapMb = freeToCapMB,                          // null if cap indeterminate
                EffectiveCapMb = effectiveCapMB,                    // null if cap indeterminate
                PctFreeInFiles = pctFreeInFiles,
                FreeMb = (decimal?)row.FreeMB,
                CurrentMb = (decimal?)row.CurrentSizeMB,

                // Additional metadata
                DatabaseName = row.DatabaseName,
                Edition = row.SqlEdition,
                DatabaseVersion = row.SqlVersion,
                IsExpress = isExpress
            };
        }
        catch
        {
            // Callers cannot tell a failed query from an empty result, since both return null.
            return null;
        }
    }

    /// <summary>
    /// The caller's projection is translated into SQL, so only the selected columns are read. It
    /// must be translatable by EF, and the result is null when no configuration row exists.
    /// </summary>
    public async Task<PortalConfiguration> GetConfigurationProperties(
      System.Linq.Expressions.Expression<Func<PortalConfiguration, PortalConfiguration>> selector)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.PortalConfiguration
            .AsNoTracking()
            .Select(selector)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Counts workspaces whose State equals "Error", without tracking them.
    /// </summary>
    public async Task<int> GetPersonalErrorCount()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DirectoryWorkspaces.AsNoTracking().CountAsync(x => x.State == "Error");
    }

    /// <summary>
    /// Counts incomplete portal tasks whose Step is 600 or 601.
    /// </summary>
    public async Task<int> GetTerminationsDue()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.PortalTasks.CountAsync(x => !x.Completed && (x.Step == 600 || x.Step == 601));
    }

    public async Task<CustomPassword> GetCustomPassword(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.CustomPasswords.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<CustomPassword>> GetCustomPasswords()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.CustomPasswords.ToListAsync();
    }

    /// <summary>
    /// Get-or-create: when no row exists, it saves one with default values so later reads and
    /// updates find a row.
    /// </summary>
    public async Task<CustomSettings> GetCustomSettings()
    {
        using var db = _contextFactory.CreateDbContext();
        var customSettings = await db.CustomSettings.FirstOrDefaultAsync();
        if (customSettings == null)
        {
            customSettings = new CustomSettings
            {
                PasswordExpiryDays = 7,
                PasswordExpirySimulate = false,
                LogLevel = 3,
                AutoDeleteSimulate = false,
                NonWorkSpacePasswordReminder = false,
                DisplayRealName = true
            };
            await db.CustomSettings.AddAsync(customSettings);
            await db.SaveChangesAsync();
        }
        return customSettings;
    }

    /// <summary>
    /// Synchronous lookup by exact Domain value.
    /// </summary>
    public DirectoryAccount GetDirectoryAccount(string searchDomain)
    {
        using var db = _contextFactory.CreateDbContext();
        return db.DirectoryAccounts.FirstOrDefault(x => x.Domain == searchDomain);
    }

    public async Task<DirectoryAccount> GetDirectoryAccount(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<DirectoryAccount> GetDirectoryAccountByDirectoryId(string directoryId)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == directoryId);
    }

    public async Task<DirectoryAccount> GetDirectoryAccountByNetbios(string netbios)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.NetBios == netbios);
    }

    /// <summary>
    /// Excludes only rows whose Hide equals true, and sorts the rest by Domain.
    /// </summary>
    public async Task<List<DirectoryAccount>> GetDirectoryAccounts()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.DirectoryAccounts.Where(x => x.Hide != true).OrderBy(x => x.Domain).ToListAsync();
    }

    public async Task<EmailTemplate> GetEmailTemplate(string templateName)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.EmailTemplates.FirstOrDefaultAsync(x => x.TemplateName == templateName);
    }

    public async Task<TagName> GetTagName(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.TagNames.FirstOrDefaultAsync(x => x.Id == id);
    }

    public async Task<List<TagName>> GetTagNames()
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.TagNames.OrderBy(x => x.Name).ToListAsync();
    }

    public async Task<List<TagValue>> GetTagValues(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        return await db.TagValues.Where(x => x.TagNameId == id).OrderBy(x => x.Value).ToListAsync();
    }

    public async Task RemoveAwsAccount(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.Id == id);
        db.AWSAccounts.Remove(account);
        await db.SaveChangesAsync();
    }

    public async Task RemoveDirectoryAccount(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var directroAccount = db.DirectoryAccounts.FirstOrDefault(x => x.Id == id);
        db.DirectoryAccounts.Remove(directroAccount);
        await db.SaveChangesAsync();
    }

    public async Task RemoveProfile(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var profile = await db.AutoProvision.FirstOrDefaultAsync(x => x.Id == id);
        db.AutoProvision.Remove(profile);
        await db.SaveChangesAsync();
    }

    public async Task RemoveProfileTag(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var autoTag = await db.AutoProvisionTags.FirstOrDefaultAsync(x => x.Id == id);
        db.AutoProvisionTags.Remove(autoTag);
        await db.SaveChangesAsync();
    }

    public async Task RemoveTagName(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var tag = await db.TagNames.FirstOrDefaultAsync(x => x.Id == id);
        db.TagNames.Remove(tag);
        await db.SaveChangesAsync();
    }

    public async Task RemoveTagValue(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var tag = await db.TagValues.FirstOrDefaultAsync(x => x.Id == id);
        db.TagValues.Remove(tag);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Stamps accountId onto directories, bundles, images and workspaces that have no account. It
    /// then links unassigned hour rows to their workspace. A single SaveChanges at the end writes
    /// everything in one save.
    /// </summary>
    public void UpdateAccountId(string accountId)
    {
        using var db = _contextFactory.CreateDbContext();
        var directories = db.Directories.Where(x => x.AccountId == null).ToList();
        var bundles = db.Bundles.Where(x => x.AccountId == null).ToList();
        var images = db.Images.Where(x => x.Account == null).ToList();
        var directoryWorkspaces = db.DirectoryWorkspaces.Where(x => x.Account == null).ToList();
        // Hour rows are selected by missing WorkSpaceDirectoryId, not by missing account.
        var selctedHrs = db.Hours.Where(x => x.WorkSpaceDirectoryId == null).ToList();

        directories.ForEach(x => { x.AccountId = accountId; });
        bundles.ForEach(x => { x.AccountId = accountId; });
        images.ForEach(x => { x.Account = accountId; });
        directoryWorkspaces.ForEach(x => { x.Account = accountId; });

        foreach (var item in selctedHrs)
        {
            // Runs one query per hour row. A row with no matching workspace keeps its null link
            // and is picked up again on a later call.
            var workspace = db.DirectoryWorkspaces.FirstOrDefault(x => x.WorkSpId == item.WorkspaceID);
            if (workspace != null)
            {
                item.WorkSpaceDirectoryId = workspace.DirectoryWorkspaceId;
                item.AccountId = accountId;
            }
        }
        db.SaveChanges();
    }

    /// <summary>
    /// Does nothing when no configuration row exists.
    /// </summary>
    public async Task UpdateAutoDeleteEnabledDate(DateTime newDate)
    {
        using var db = _contextFactory.CreateDbContext();
        var config = await db.PortalConfiguration.FirstOrDefaultAsync();
        if (config != null)
        {
            config.AutoDeleteEnabledDate = newDate;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Setting the state to Modified marks every scalar property as changed, so the whole row is
    /// overwritten from the passed object without loading it first. The key must match an existing
    /// row, or EF reports a concurrency failure on save; the other Update methods below work the
    /// same way.
    /// </summary>
    public async Task UpdateAutoProvisionProfile(AutoProvision profile)
    {
        using var db = _contextFactory.CreateDbContext();
        db.Entry(profile).State = EntityState.Modified;
        await db.SaveChangesAsync();
    }

    public async Task UpdateAwsAccount(AWSAccount account)
    {
        using var db = _contextFactory.CreateDbContext();
        db.Entry(account).State = EntityState.Modified;
       await db.SaveChangesAsync();
    }

    public async Task UpdateConfiguration(PortalConfiguration configuration)
    {
        using var db = _contextFactory.CreateDbContext();
        db.Entry(configuration).State = EntityState.Modified;
        await db.SaveChangesAsync();
    }

    public async Task<CustomPassword> UpdateCustomPassword(CustomPassword customPassword)
    {
        using var db = _contextFactory.CreateDbContext();
        db.Entry(customPassword).State = EntityState.Modified;
        await db.SaveChangesAsync();
        return customPassword;
    }

    public async Task UpdateCustomSettings(CustomSettings customSettings)
    {
        using var db = _contextFactory.CreateDbContext();
        db.Entry(customSettings).State = EntityState.Modified;
        await db.SaveChangesAsync();
    }

    public async Task<DirectoryAccount> UpdateDirectoryAccount(DirectoryAccount directoryAccount)
    {
        using var db = _contextFactory.CreateDbContext();
        db.Entry(directoryAccount).State = EntityState.Modified;
        await db.SaveChangesAsync();
        return directoryAccount;
    }

    /// <summary>
    /// DbSet.Update also starts tracking entities reachable from request: those with a key set are
    /// marked Modified, and those without one are marked Added.
    /// </summary>
    public async Task UpdateTagName(TagName request)
    {
        using var db = _contextFactory.CreateDbContext();
        db.TagNames.Update(request);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Runs the Active Directory user create and delete tests, then a computer create and delete
    /// test for each WorkSpaces directory. Results and failures are collected as SetupError
    /// entries.
    /// </summary>
    public async Task<List<SetupError>> ValidateActiveDirectory()
    {
        var setupErrors = new List<SetupError>();
        using var db = _contextFactory.CreateDbContext();
        // The validator shares this method's context; GetConfiguration below opens its own.
        var vldtor = new ActiveDirectoryValidator(_amazonCoreService,  db);
        var settings = await GetConfiguration();

        // Both user tests share one try block, so if the create test throws, the delete test is
        // skipped and a single generic error is recorded.
        try
        {
            setupErrors.Add(await vldtor.TestCreateUserAsync(settings));
            setupErrors.Add(await vldtor.TestDeleteUserAsync(settings));

        }
        catch (Exception ex)
        {
            setupErrors.Add(new SetupError { Test = "AD Account Test", Error = ex.Message });
        }

        await Task.Delay(3000);

        // Directories come from the AWS side, and each one is then matched to local Directories,
        // DirectoryAccounts and AWSAccounts rows.
        var directoryIds = await _amazonCoreService.GetDirectories();

        foreach (var workspaceDirectory in directoryIds)
        {
            try
            {
              // If the directory or its AWS account is missing locally, the following lines throw.
              // The catch below only logs this and adds no SetupError for that directory.
              var directory = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == workspaceDirectory.DirectoryId);
              var directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == workspaceDirectory.DirectoryId);
              var aWSAccount = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == directory.AccountId);
              var adintegrated = aWSAccount.ADIntegrated;
              var (computerOu, adpathRetrieved) = await GetComputerOuFromAWS(directory, aWSAccount);

              // Computer tests run only when the account is AD-integrated and an OU was found,
              // with a three-second pause between create and delete.
              if (adintegrated && adpathRetrieved)
              {
                  setupErrors.Add(await vldtor.TestCreateComputerAsync(directoryAccount, computerOu, settings));
                  await Task.Delay(3000);
                  setupErrors.Add(await vldtor.TestDeleteComputerAsync(directoryAccount, computerOu, settings));
              }
              else
              {
                  // A missing OU is reported whether or not the account is AD-integrated. An
                  // account that is not integrated but does have an OU records nothing.
                  if (!adpathRetrieved)
                  {
                      setupErrors.Add(new SetupError { Test = "Test Create Computer", Error = "There is no target OU specified for DirectoryId " + workspaceDirectory.DirectoryId + ". Test not performed." });
                  }
              }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AD Test Error AC 4878 " + workspaceDirectory.DirectoryId + ". Test exception." + ex.Message + DateTime.Now.ToString());
                continue;
            }

        }

        return setupErrors;
    }

    /// <summary>
    /// Reads the directory's default OU for new computers from the WorkSpaces creation properties.
    /// Failures are logged and return ("", false). An empty directory list returns a null string
    /// with false.
    /// </summary>
    public async Task<(string,bool)> GetComputerOuFromAWS(Directory directory, AWSAccount awsacc)
    {
        var computerOu = "";
        var adpathRetrieved = false;

        try
        {
            // The region comes from the directory record, and the SDK retries each failed call up
            // to five times.
            var clientConfig = new AmazonWorkSpacesConfig();
            clientConfig.MaxErrorRetry = 5;
            clientConfig.RegionEndpoint = RegionEndpoint.GetBySystemName(directory.DirectoryRegion);
            var wkClient = new AmazonWorkSpacesClient(clientConfig);

            // For member accounts, the client is replaced with one that uses assumed-role
            // credentials; the master account uses the default SDK credential chain.
            if (!awsacc.MasterAccount)
            {
                var credentials = (Amazon.Runtime.AWSCredentials)await _amazonCoreService.AssumeRole(directory.AccountId, awsacc.RoleToAssum);
                wkClient = new AmazonWorkSpacesClient(credentials, clientConfig);
            }

            var directoryIds = new List<string> { directory.DirectoryId };
            // Asks only for this directory, so at most one entry comes back.
            var dirsRequest = new DescribeWorkspaceDirectoriesRequest
            {
                DirectoryIds = directoryIds,
                Limit = 1
            };
            var dirs = await wkClient.DescribeWorkspaceDirectoriesAsync(dirsRequest);

            if (dirs.Directories == null)
                return (computerOu, adpathRetrieved);

            computerOu = dirs.Directories.FirstOrDefault()?.WorkspaceCreationProperties?.DefaultOu;

            if (!string.IsNullOrEmpty(computerOu))
                adpathRetrieved = true;
        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("AD Test Error AC4738 " + ex.Message + " " + System.DateTime.Now.ToString());
        }

        return (computerOu, adpathRetrieved);
    }

    public async Task RemoveSchedule(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var schedule = await db.Ec2ScheduleTypes.FirstOrDefaultAsync(x => x.Id == id);
        db.Ec2ScheduleTypes.Remove(schedule);
        await db.SaveChangesAsync();
    }

    public async Task RemoveInstanceType(int id)
    {
        using var db = _contextFactory.CreateDbContext();
        var instanceType = await db.Ec2InstanceTypes.FirstOrDefaultAsync(x => x.Id == id);
        db.Ec2InstanceTypes.Remove(instanceType);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Pushes the directory's Global Accelerator setting to WorkSpaces streaming properties. A
    /// matching DirectoryAccount row must exist or the call is skipped. Every error is logged and
    /// swallowed, so callers receive no failure signal.
    /// </summary>
    public async  Task ChangeGlobalAccelerater(Directory directory)
    {
        try
        {
            using var db = _contextFactory.CreateDbContext();
            var directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == directory.DirectoryId);
            if (directoryAccount == null)
            {
                _amazonCoreService.WriteToFile("CS ChangeGlobalAcceleratert Error " + directory.DirectoryId + " Directory Account not found. " + System.DateTime.Now.ToString());
                return;
            }
            // A missing AWS account row causes a null dereference just below, which the outer
            // catch logs.
            var awsacc = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == directory.AccountId);
            var clientConfig = new AmazonWorkSpacesConfig
            {
                MaxErrorRetry = 3,
                RegionEndpoint = RegionEndpoint.GetBySystemName(directory.DirectoryRegion)
            };
            var wkClient = new AmazonWorkSpacesClient(clientConfig);

            if (!awsacc.MasterAccount)
            {
                var credentials = (Amazon.Runtime.AWSCredentials)await _amazonCoreService.AssumeRole(directory.AccountId, awsacc.RoleToAssum);
                wkClient = new AmazonWorkSpacesClient(credentials, clientConfig);
            }
            // When disabled, the request sends DISABLED with TCP. When enabled, it sends
            // ENABLED_AUTO with the directory's protocol. Any value other than exactly "TCP" or
            // "UDP" (so "udp" too) falls back to TCP.
            var mode = "ENABLED_AUTO";
            var protocol = "TCP";

            if (!directory.GlobalAccelerator)
            {
                mode = "DISABLED";
            }
            else
                {
                protocol = directory.GlobalAcceleratorProtocol ?? "TCP";
                if (protocol != "TCP" && protocol != "UDP")
                    protocol = "TCP";
                }

            var request = new ModifyStreamingPropertiesRequest
            {
                ResourceId = directory.DirectoryId,
                StreamingProperties = new StreamingProperties
                {
                    GlobalAccelerator = new GlobalAcceleratorForDirectory
                    {
                        Mode = mode,
                        PreferredProtocol = protocol
                    }
                }
            };
            // Applies the change to the directory named by ResourceId in the chosen region and
            // account.
            await wkClient.ModifyStreamingPropertiesAsync(request);
        }
        catch (Exception ex)
        {
            _amazonCoreService.WriteToFile("CS ChangeGlobalAcceleratert Error " + ex.Message + " " + DateTime.Now.ToString());
        }

    }
}
