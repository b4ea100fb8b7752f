/*
 * Reads and writes the portal's regions, bundles, directories, images, email templates, email
 * reminders, EC2 instance and schedule types, and service quota metrics in WsmContext. Each method
 * opens its own context from the injected factory and disposes it before returning, so entities
 * handed back are detached, and the Update methods reattach detached entities by marking them
 * Modified. Region onboarding also calls out to AWS: GetAvailableAwsRegions reads the public
 * Systems Manager region catalogue and drops codes already stored, and AddRegion runs it again
 * before inserting inside a serializable transaction. GetFilteredBundles turns the single
 * BundleFilter row into a list of Amazon bundles, and TestEmailTemplate fills a template's
 * placeholders and sends it over SMTP using the PortalConfiguration row.
 */
using Amazon.SimpleSystemsManagement;
using Amazon.SimpleSystemsManagement.Model;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph.Models.ODataErrors;
using Models;
using Models.Context;
using Models.Dto;
using Newtonsoft.Json;
using Services.AmazonWsm;
using Services.AnomalyDetection.Helpers;
using Services.Facades;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Directory = Models.Directory;

namespace Services
{
    /// <summary>
    /// Holds no state of its own beyond the three injected services. Because every method creates
    /// and disposes its own WsmContext, no DbContext instance is ever shared between calls.
    /// </summary>
    public class ResourcesService : IResourcesService
    {
        /// <summary>
        /// Each method calls CreateDbContext and disposes the result within the same method, so no
        /// context outlives a single call.
        /// </summary>
        private readonly IDbContextFactory<WsmContext> _contextFactory;
        /// <summary>
        /// Used only by TestEmailTemplate, to look up a CC address for the recipient and to write
        /// send failures to a file.
        /// </summary>
        private readonly IAmazonCoreService _amazonCoreService;
        /// <summary>
        /// Used only by TestEmailTemplate, to record an error log entry when the SMTP send throws.
        /// </summary>
        private readonly ILoggingService _loggingService;
        public ResourcesService(IDbContextFactory<WsmContext> contextFactory, IAmazonCoreService amazonCoreService, ILoggingService loggingService)
        {
            _contextFactory = contextFactory;
            _amazonCoreService = amazonCoreService;
            _loggingService = loggingService;
        }
        /// <summary>
        /// Builds the list of AWS region codes that are not yet stored in Regions, each paired with
        /// a short display name. It pages through the public region parameters, removes codes
        /// already present in the database, resolves long names in batches, and returns the list
        /// sorted by name and then by code. It throws InvalidOperationException when AWS returns no
        /// codes, when a name is missing, or when a code or name is longer than 50 characters.
        /// </summary>
        public async Task<List<Region>> GetAvailableAwsRegions()
        {
            // The client always targets us-east-1, and the global-infrastructure parameters are
            // read from there whatever region the portal itself works in.
            using var ssm = new AmazonSimpleSystemsManagementClient(Amazon.RegionEndpoint.USEast1);
            // The set ignores case, so a code that appears twice across pages is kept only once.
            var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string nextToken = null;
            // Pagination loop: each request asks for at most 10 parameters and passes back the
            // token from the previous page, and the loop ends when AWS returns no NextToken.
            do
            {
                var response = await ssm.GetParametersByPathAsync(new GetParametersByPathRequest
                {
                    Path = "/aws/service/global-infrastructure/regions",
                    Recursive = false,
                    MaxResults = 10,
                    NextToken = nextToken
                });
                // A page with a null Parameters collection is treated as empty rather than
                // throwing.
                foreach (var parameter in response.Parameters ?? new List<Parameter>())
                {
                    const string prefix = "/aws/service/global-infrastructure/regions/";
                    // Only names under the regions prefix are used; a null Name fails the "==
                    // true" test and is skipped.
                    if (parameter.Name?.StartsWith(prefix, StringComparison.Ordinal) == true)
                    {
                        // Cuts off the prefix to leave the code; for example,
                        // ".../regions/eu-west-1" becomes "eu-west-1".
                        var code = parameter.Name[prefix.Length..];
                        // A remainder that still contains '/' is a deeper path rather than a bare
                        // region code, so it is ignored, as is a blank remainder.
                        if (!string.IsNullOrWhiteSpace(code) && !code.Contains('/'))
                        {
                            codes.Add(code);
                        }
                    }
                }
                nextToken = response.NextToken;
            } while (!string.IsNullOrEmpty(nextToken));

            // An empty catalogue throws rather than returning an empty list, so a caller cannot
            // mistake a failed lookup for "every region is already added".
            if (codes.Count == 0)
            {
                throw new InvalidOperationException("AWS returned an empty region catalogue.");
            }

            // Codes stored in the database are trimmed and compared without regard to case, so a
            // stored " EU-WEST-1" still removes "eu-west-1" from the candidates.
            var existing = (await GetRegions())
                .Select(x => x.SystemName?.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var regions = new List<Region>();
            // Only the codes that are not yet stored are resolved, in chunks of ten so that each
            // GetParameters request names at most ten longName parameters.
            foreach (var batch in codes.Where(x => !existing.Contains(x)).Chunk(10))
            {
                var names = await ssm.GetParametersAsync(new GetParametersRequest
                {
                    Names = batch.Select(x => $"/aws/service/global-infrastructure/regions/{x}/longName").ToList()
                });
                foreach (var code in batch)
                {
                    // Each code is matched to its result by the full parameter name, so the result
                    // does not depend on the order in which AWS returns the parameters.
                    var name = names.Parameters?.FirstOrDefault(x => x.Name == $"/aws/service/global-infrastructure/regions/{code}/longName")?.Value;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        // A single missing name aborts the whole call; no partial list is
                        // returned.
                        throw new InvalidOperationException($"AWS did not return a name for region {code}.");
                    }
                    // Keeps only the text between the first '(' and the last ')'; for example, "US
                    // East (N. Virginia)" becomes "N. Virginia". A name without a well-formed pair
                    // of brackets is kept as it is.
                    var start = name.IndexOf('(');
                    var end = name.LastIndexOf(')');
                    if (start >= 0 && end > start)
                    {
                        name = name[(start + 1)..end];
                    }
                    // Checked after the brackets are stripped, so the 50-character limit applies
                    // to the shortened name and to the raw code.
                    if (name.Length > 50 || code.Length > 50)
                    {
                        throw new InvalidOperationException("An AWS region exceeds the supported name length.");
                    }
                    regions.Add(new Region { SystemName = code, RegionName = name });
                }
            }

            // Sorted by display name first, with the code breaking ties when two regions share a
            // name.
            return regions
                .OrderBy(x => x.RegionName)
                .ThenBy(x => x.SystemName)
                .ToList();
        }
        /// <summary>
        /// Adds one region chosen from the AWS catalogue. Only SystemName, AppStreamAvailable and
        /// DrRegionName are read from the argument; RegionName comes from AWS. On success the
        /// argument's RegionName is overwritten with the stored name.
        /// </summary>
        public async Task AddRegion(Region region)
        {
            // The catalogue already leaves out stored regions, so asking for an existing code
            // lands in the "select an available region" error rather than the duplicate check
            // below.
            var available = await GetAvailableAwsRegions();
            // Compares codes case-sensitively here, while the catalogue built them with a
            // case-insensitive set, so the caller must send the code exactly as AWS spells it.
            var selected = available.FirstOrDefault(x => string.Equals(x.SystemName, region.SystemName, StringComparison.Ordinal));
            if (selected is null)
            {
                throw new InvalidOperationException("Select an available AWS region. It may already have been added; close and reopen this window to refresh the list.");
            }
            // The AWS calls above run before the context and transaction are opened, so no
            // database lock is held while waiting on the network.
            using var db = _contextFactory.CreateDbContext();
            // Serializable isolation makes the existence check and the insert act as one unit, so
            // two concurrent adds of the same code cannot both pass the check.
            using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable);
            // Second duplicate check inside the transaction, covering a region inserted by another
            // request after the catalogue was read.
            if (await db.Regions.AnyAsync(x => x.SystemName == selected.SystemName))
            {
                throw new InvalidOperationException("This region has already been added.");
            }
            // A new entity is built instead of adding the caller's object, so the caller's Id and
            // other fields are never inserted; the display name is the one derived from AWS.
            db.Regions.Add(new Region
            {
                RegionName = selected.RegionName,
                SystemName = selected.SystemName,
                AppStreamAvailable = region.AppStreamAvailable,
                DrRegionName = region.DrRegionName,
            });
            await db.SaveChangesAsync();
            // Without this commit the transaction is rolled back when it is disposed at the end of
            // the method, and the saved row would be lost.
            await transaction.CommitAsync();
            // Written back only after the commit, so the caller sees the stored display name only
            // when the insert succeeded.
            region.RegionName = selected.RegionName;
        }

        /// <summary>
        /// Removes the region with the given Id. The lookup result goes straight to Remove, so the
        /// Id must belong to an existing row.
        /// </summary>
        public async Task DeleteRegion(int regionId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var region = await db.Regions.FirstOrDefaultAsync(x => x.Id == regionId);
                db.Regions.Remove(region);
                await db.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Looks up by the database key Id; returns null when there is no match.
        /// </summary>
        public async Task<Bundle> GetBundle(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.FirstOrDefaultAsync(x => x.Id == id);
            }
        }
        /// <summary>
        /// Looks up by the AWS bundle identifier string rather than the numeric key; returns null
        /// when there is no match.
        /// </summary>
        public async Task<Bundle> GetBundleByBundleId(string bundleId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.FirstOrDefaultAsync(x => x.BundleId == bundleId);
            }
        }
        /// <summary>
        /// BundleFilter is read as a single row: the first one returned is used, and null comes
        /// back when the table is empty.
        /// </summary>
        public async Task<BundleFilter> GetBundleFilter()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.BundleFilters.FirstOrDefaultAsync();
            }
        }
        /// <summary>
        /// Every bundle across all accounts and regions, ordered by name.
        /// </summary>
        public async Task<List<Bundle>> GetBundles()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.OrderBy(x => x.Name).ToListAsync();
            }
        }
        /// <summary>
        /// Exact match on both account and region, ordered by name.
        /// </summary>
        public async Task<List<Bundle>> GetBundles(string account, string region)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.Where(x => x.AccountId == account && x.Region == region).OrderBy(x => x.Name).ToListAsync();
            }
        }
        /// <summary>
        /// Same account and region match as above, but leaves out bundles whose Owner is exactly
        /// "Amazon".
        /// </summary>
        public async Task<List<Bundle>> GetNonAmazonBundles(string account, string region)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.Where(x => x.AccountId == account && x.Region == region && x.Owner!="Amazon").OrderBy(x => x.Name).ToListAsync();
            }
        }
        /// <summary>
        /// Lists bundles with the number of DirectoryWorkspaces using each one, limited to the AWS
        /// accounts in the admin's role claims. The adminName must match a user, since user.Id is
        /// read without a null check. An admin with no "Account" claims sees bundles from every
        /// account.
        /// </summary>
        public async Task<List<BundleDto>> GetBundlesAndWorkSpaceCount(string search, string adminName)
        {
            using var db = _contextFactory.CreateDbContext();
            var user = await db.Users.FirstOrDefaultAsync(u => u.UserName == adminName);
            // Role ids are loaded into memory first and then used in the RoleClaims query, so the
            // claim lookup takes two database round trips.
            var userRoles = await db.UserRoles.Where(x => x.UserId == user.Id).Select(x => x.RoleId).ToListAsync();
            var roleClaims = await db.RoleClaims.Where(x => userRoles.Any(y => y == x.RoleId)).ToListAsync();
            // Claims are filtered by type in memory; only claims whose type is exactly "Account"
            // count, and their values are taken as account ids.
            var accounts = roleClaims.Where(x => x.ClaimType == "Account").Select(x => x.ClaimValue).ToList();

            var query = db.Bundles.AsQueryable();
            // An empty claim list means no account restriction at all, not an empty result.
            if (accounts.Count() != 0)
            {
                query = query.Where(x => accounts.Contains(x.AccountId));
            }
            if (!string.IsNullOrEmpty(search))
            {
                // Substring match on BundleId only; the name and description are not searched.
                // Null or empty search skips this filter.
                query = query.Where(x => x.BundleId.Contains(search));
            }

            return await query.OrderBy(x => x.Name)
                .Select(x => new BundleDto
                {
                    AccountId = x.AccountId,
                    BundleId = x.BundleId,
                    ComputeType = x.ComputeType,
                    Description = x.Description,
                    Id = x.Id,
                    ImageId = x.ImageId,
                    LastUpdated = x.LastUpdated,
                    Name = x.Name,
                    NumberInUse = db.DirectoryWorkspaces.Count(y => y.BundleId == x.BundleId),
                    Owner = x.Owner,
                    Region = x.Region,
                    RootStorage = x.RootStorage,
                    UpdateTime = x.UpdateTime,
                    UserStorage = x.UserStorage,
                    Byol = x.Byol,
                })
                .ToListAsync();
        }
        /// <summary>
        /// Counts workspaces with a null or empty Email whose directory has an AD-integrated entry
        /// in DirectoryAccounts. Workspaces in other directories are not counted even when they
        /// have no email.
        /// </summary>
        public async Task<int> GetWorkspacesNoEmailNumber()
        {
            using var db = _contextFactory.CreateDbContext();
            // Directory ids are loaded first and then sent as a list in the count query.
            var validDirectoryIds = await db.DirectoryAccounts
                .Where(x => x.ADIntegrated)
                .Select(x => x.DirectoryId)
                .ToListAsync();
            return await db.DirectoryWorkspaces
                .Where(x => (x.Email == null || x.Email == "") && validDirectoryIds.Contains(x.DirectoryId))
                .CountAsync();
        }
        /// <summary>
        /// Returns all directories; when hidePools is true, those whose DirectoryId starts with
        /// "wsd-" are left out. Null and false both return everything.
        /// </summary>
        public async Task<List<Directory>> GetDirectories(bool? hidePools = false)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var query = db.Directories.AsQueryable();
                if (hidePools is true)
                {
                    query = query.Where(x => !x.DirectoryId.StartsWith("wsd-"));
                }

                return await query.ToListAsync();
            }
        }
        /// <summary>
        /// Returns the directories the admin may see. The filtering is done by DirectoryRoleFilter
        /// over this method's own context, and the query runs only after the filter has been
        /// applied.
        /// </summary>
        public async Task<List<Directory>> GetDirectoriesForAdmin(string adminName)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
              
                var directories = db.Directories.AsQueryable();

                var roleFilter = new DirectoryRoleFilter(db);
                directories = roleFilter.FilterQuery(directories, adminName);

                return await directories.ToListAsync();
            }
        }
        /// <summary>
        /// Directories for one account, leaving out ids that start with "wsd-". There is no
        /// ordering.
        /// </summary>
        public async Task<List<Directory>> GetDirectories(string account)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Directories.Where(x => x.AccountId == account && !x.DirectoryId.StartsWith("wsd-")).ToListAsync();
            }
        }

        /// <summary>
        /// Region comes first in this overload, which has the same parameter types as the next
        /// method. Unlike the single-account overload it keeps "wsd-" directories, and it orders by
        /// name.
        /// </summary>
        public async Task<List<Directory>> GetDirectories(string region, string account)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Directories.Where(x => x.DirectoryRegion == region && x.AccountId == account).OrderBy(x => x.DirectoryName).ToListAsync();
            }
        }
        /// <summary>
        /// Same region and account match as the previous method, but leaves out ids that start with
        /// "wsd-".
        /// </summary>
        public async Task<List<Directory>> GetWorkSpacePersonalDirectories(string region, string account)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Directories.Where(x => x.DirectoryRegion == region && x.AccountId == account && !x.DirectoryId.StartsWith("wsd-")).OrderBy(x => x.DirectoryName).ToListAsync();
            }
        }
        /// <summary>
        /// Matches on the string DirectoryId, not a numeric key; returns null when there is no
        /// match.
        /// </summary>
        public async Task<Directory> GetDirectory(string id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == id);
            }
        }
        /// <summary>
        /// Builds the Amazon-owned bundle list for a region from the BundleFilter flags. Every
        /// enabled OS name, compute type and protocol adds the bundles that match it, then every
        /// disabled flag removes matching bundles, duplicates are collapsed by BundleId, and the
        /// rest are sorted by name. Any exception is swallowed and the list built so far is
        /// returned, which may be empty or partly filled.
        /// </summary>
        public async Task<List<Bundle>> GetFilteredBundles(string customRegion)
        {
            var result = new List<Bundle>();
            try
            {

                using (var db = _contextFactory.CreateDbContext())
                {

                    var portalConfiguration = await db.PortalConfiguration.FirstOrDefaultAsync();
                    // A non-empty customRegion wins; otherwise the region comes from the first
                    // PortalConfiguration row.
                    var region = !string.IsNullOrEmpty(customRegion) ? customRegion : portalConfiguration.Region;
                    var filter = await db.BundleFilters.FirstOrDefaultAsync();
                    // Both branches select the same bundles, because region already equals
                    // customRegion whenever customRegion is non-empty.
                    var bundles = string.IsNullOrEmpty(customRegion)
                        ? await db.Bundles.Where(x => x.Owner == "Amazon" && x.Region == region).ToListAsync()
                        : await db.Bundles.Where(x => x.Owner == "Amazon" && x.Region == customRegion).ToListAsync();

                    // Three match lists: names are substrings of Bundle.Name, computeTypes must
                    // equal ComputeType exactly, and adapters are substrings of Description.
                    var names = new List<string>();
                    var computeTypes = new List<string>();
                    var adapters = new List<string>();


                    // if no filters are true, default to pcoip and wsphost type
                    if (!filter.PCoIP && !filter.WSP)
                    {
                        // The defaults change only the in-memory entity; this method never saves,
                        // so the stored filter row keeps both protocol flags false.
                        filter.PCoIP = true;
                        filter.WSP = true;
                    }
                    if (filter.PCoIP)
                    {
                        adapters.Add("PCoIP");
                    }
                    if (filter.WSP)
                    {
                        adapters.Add("Protocol");
                    }

                    // if no filters are true default to Windows 7, Windows 10, Windows 2019 and Linux
                    if (!filter.Windows7 && !filter.Linux && !filter.Windows10 && !filter.Windows19)
                    {
                        // Same rule as the protocol defaults: with no OS flag set, all four are
                        // switched on for this call only. The Office flags are not part of this
                        // check.
                        filter.Windows7 = true;
                        filter.Windows10 = true;
                        filter.Linux = true;
                        filter.Windows19 = true;
                    }

                    if (filter.Linux)
                    {
                        names.Add("Linux");
                    }
                    if (filter.Windows7)
                    {
                        names.Add("Windows 7");
                    }
                    if (filter.Windows10)
                    {
                        // The open bracket is part of the search text, so only names containing
                        // "Windows 10 (Server 2016" match, not every name containing "Windows 10".
                        names.Add("Windows 10 (Server 2016");
                    }
                    if (filter.Windows19)
                    {
                        names.Add("Windows 10 (Server 2019");
                    }
                    if (filter.Office2010)
                    {
                        names.Add("Office 2010");
                    }
                    if (filter.Office2013)
                    {
                        names.Add("Office 2013");
                    }
                    if (filter.Office2016)
                    {
                        names.Add("Office 2016");
                    }
                    if (filter.Office2019)
                    {
                        names.Add("Office 2019");
                    }


                    // Compute types have no default; with all seven flags false, the removal
                    // passes below drop bundles of those types even if an OS or protocol match
                    // added them.
                    if (filter.Value)
                    {
                        computeTypes.Add("VALUE");
                    }
                    if (filter.Standard)
                    {
                        computeTypes.Add("STANDARD");
                    }
                    if (filter.Performance)
                    {
                        computeTypes.Add("PERFORMANCE");
                    }
                    if (filter.Power)
                    {
                        computeTypes.Add("POWER");
                    }
                    if (filter.PowerPro)
                    {
                        computeTypes.Add("POWERPRO");
                    }
                    if (filter.Graphics)
                    {
                        computeTypes.Add("GRAPHICS");
                    }
                    if (filter.GraphicsPro)
                    {
                        computeTypes.Add("GRAPHICSPRO");
                    }


                    // combine the types
                    foreach (var item in names)
                    {
                        var results = bundles.Where(x => x.Name.Contains(item));
                        result.AddRange(results);
                    }
                    foreach (var item in computeTypes)
                    {
                        var results = bundles.Where(x => x.ComputeType == item);
                        result.AddRange(results);
                    }
                    foreach (var item in adapters)
                    {
                        var results = bundles.Where(x => x.Description.Contains(item));
                        result.AddRange(results);
                    }

                    // Removal stage, one pass per flag. Each loop walks backwards so that RemoveAt
                    // does not shift the next item to check into an index the loop has already
                    // passed. For example, with only Linux and STANDARD set, a STANDARD Windows 7
                    // bundle is added by the STANDARD pass and then removed because Windows7 is
                    // false.
                    if (!filter.Value)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "VALUE")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Standard)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "STANDARD")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Performance)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "PERFORMANCE")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Power)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "POWER")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.PowerPro)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "POWERPRO")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Graphics)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "GRAPHICS")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.GraphicsPro)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].ComputeType == "GRAPHICSPRO")
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    // The protocol removals test Description, the same field used to add by
                    // protocol.
                    if (!filter.PCoIP)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Description.Contains("PCoIP"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.WSP)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Description.Contains("Protocol"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Linux)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Name.Contains("Linux"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Windows7)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Name.Contains("Windows 7"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    // The Windows 10 and Windows 2019 removals test Description for the server
                    // year, while their additions tested Name, so a bundle can be added and kept
                    // or removed by different fields.
                    if (!filter.Windows10)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Description.Contains("Server 2016"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Windows19)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Description.Contains("Server 2019"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Office2010)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Name.Contains("Office 2010"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Office2013)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Name.Contains("Office 2013"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Office2016)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Name.Contains("Office 2016"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    if (!filter.Office2019)
                    {
                        for (int i = result.Count - 1; i >= 0; i--)
                        {
                            if (result[i].Name.Contains("Office 2019"))
                            {
                                result.RemoveAt(i);
                            }
                        }
                    }
                    // Duplicates from the union stage are collapsed by keeping the first entry for
                    // each BundleId, then the list is sorted by name.
                    result = result.GroupBy(x => x.BundleId).Select(x => x.FirstOrDefault()).OrderBy(x => x.Name).ToList();
                }
            }
            catch
            {
                return result;
            }
            return result;
        }
        /// <summary>
        /// Despite sharing a name with the filter-based method, this overload ignores BundleFilter
        /// and returns the account's non-Amazon bundles in the region, ordered by name.
        /// </summary>
        public async Task<List<Bundle>> GetFilteredBundles(string accountId, string regionId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.Where(x => x.AccountId == accountId && x.Region == regionId && x.Owner != "Amazon").OrderBy(x => x.Name).ToListAsync();
            }
        }
        /// <summary>
        /// Returns null when no region has this Id.
        /// </summary>
        public async Task<Region> GetRegion(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var region = await db.Regions.FirstOrDefaultAsync(x => x.Id == id);
                return region;
            }
        }
        /// <summary>
        /// Builds dropdown items for every AWS account, using the account id as both value and
        /// text, ordered by account id.
        /// </summary>
        public async Task<List<SelectListItem>> GetAWSAccount()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.AWSAccounts.OrderBy(a => a.AccountId).Select(a => new SelectListItem() { Value = a.AccountId, Text = a.AccountId }).ToListAsync();
            }
        }
        /// <summary>
        /// Read without change tracking; returns null when the account id is not found.
        /// </summary>
        public async Task<AWSAccount> GetAWSAccount(string accountId)
        {
            using var db = _contextFactory.CreateDbContext();
            return await db.AWSAccounts.AsNoTracking().FirstOrDefaultAsync(a => a.AccountId == accountId);
        }

        /// <summary>
        /// Ordered by code. GetAvailableAwsRegions reads this list to leave out regions already
        /// stored.
        /// </summary>
        public async Task<List<Region>> GetRegions()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Regions.OrderBy(x => x.SystemName).ToListAsync();
            }
        }
        /// <summary>
        /// Fills in Latitude and Longitude for stored regions that have no Latitude yet, using the
        /// coordinate table keyed by region code. Regions whose code is not in the table keep null
        /// values and are picked up again on the next call. All updates are saved together in one
        /// SaveChanges.
        /// </summary>
        public async Task SeedRegionLocationData()
        {
            List<RegionLatLong> locationData = new List<RegionLatLong>()
            {
                new("af-south-1",-33.9249,18.4241),
                new("ap-east-1",22.3193,114.1694),
                new("ap-east-2",25.0330,121.5654),
                new("ap-northeast-1",35.6762,139.6503),
                new("ap-northeast-2",37.5665,126.978),
                new("ap-northeast-3",34.6937,135.5023),
                new("ap-south-1",19.0760,72.8777),
                new("ap-south-2",17.3850,78.4867),
                new("ap-southeast-1",1.3521,103.8198),
                new("ap-southeast-2",-33.8688,151.2093),
                new("ap-southeast-3",-6.2088,106.8456),
                new("ap-southeast-4",-37.8136,144.9631),
                new("ap-southeast-5",3.1390,101.6869),
                new("ap-southeast-6",-36.8485,174.7633),
                new("ap-southeast-7",13.7563,100.5018),
                new("ca-central-1",45.5017,-73.5673),
                new("ca-west-1",51.0447,-114.0719),
                new("cn-north-1",39.9042,116.4074),
                new("cn-northwest-1",38.4712,106.2588),
                new("eu-central-1",50.1109,8.6821),
                new("eu-central-2",47.3769,8.5417),
                new("eu-north-1",59.3293,18.0686),
                new("eu-south-1",45.4642,9.1900),
                new("eu-south-2",40.4168,-3.7038),
                new("eu-west-1",53.3498,-6.2603),
                new("eu-west-2",51.5074,-0.1278),
                new("eu-west-3",48.8566,2.3522),                
                new("eusc-de-east-1",52.36194,13.00806),                
                new("il-central-1",32.0853,34.7818),
                new("me-central-1",25.2048,55.2708),
                new("me-south-1",26.0667,50.5577),
                new("mx-central-1",19.4326,-99.1332),
                new("sa-east-1",-23.5505,-46.6333),
                new("us-east-1",38.9072,-77.0369),
                new("us-east-2",40.4173,-82.9071),
                new("us-west-1",37.7749,-122.4194),
                new("us-west-2",45.5155,-122.6789),
            };
            using (var db = _contextFactory.CreateDbContext())
            {
                // Only rows with a null Latitude are loaded, so coordinates already set, by hand
                // or by an earlier call, are never overwritten.
                var regions = await db.Regions.Where(x => x.Latitude == null).ToListAsync();
                foreach (var region in regions)
                {
                    // Codes are compared exactly as stored, with case and spacing counted.
                    var item = locationData.FirstOrDefault(x => x.Region == region.SystemName);
                    if (item != null)
                    {
                        region.Latitude = item.Latitude;
                        region.Longitude = item.Longitude;
                    }

                }
                await db.SaveChangesAsync();

            }
        }
        /// <summary>
        /// Flips one bool property on the single BundleFilter row, choosing it by property name
        /// through reflection; for example, "Linux" switches filter.Linux between true and false. A
        /// name that matches no property, or a property that is not bool, changes nothing.
        /// </summary>
        public async Task UpdateBundleFilter(string filter)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var result = await db.BundleFilters.FirstOrDefaultAsync();
                try
                {

                    // GetProperty is case-sensitive and looks only at public properties, so the
                    // filter string must match the property name exactly.
                    PropertyInfo pi = result.GetType().GetProperty(filter);
                    if (pi != null && pi.PropertyType == typeof(bool))
                    {
                        var currentValue = (bool)pi.GetValue(result);
                        pi.SetValue(result, !currentValue);
                    }
                }
                catch
                {

                }
                // Synchronous save; it writes the toggled value when a property was changed, and
                // otherwise has nothing to write.
                db.SaveChanges();
            }
        }
        /// <summary>
        /// Sets the image id and BYOL flag on the bundle with this AWS bundle id. An unknown bundle
        /// id is ignored without error.
        /// </summary>
        public async Task UpdateBundleImage(string bundleId, string imageId, bool byol)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var bundle = await db.Bundles.FirstOrDefaultAsync(x => x.BundleId == bundleId);
                if (bundle != null)
                {
                    bundle.ImageId = imageId;
                    bundle.Byol = byol;
                    await db.SaveChangesAsync();
                }
            }


        }
        /// <summary>
        /// Attaches the detached directory and marks every property Modified, so all columns are
        /// written from the passed object. Fields the caller left at default values overwrite the
        /// stored ones.
        /// </summary>
        public async Task UpdateDirectory(Directory directory)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                db.Entry(directory).State = EntityState.Modified;
                await db.SaveChangesAsync();

            }
        }
        /// <summary>
        /// Same full-row overwrite as UpdateDirectory, applied to a Region.
        /// </summary>
        public async Task UpdateRegion(Region region)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                db.Entry(region).State = EntityState.Modified;
                await db.SaveChangesAsync();

            }
        }
        /// <summary>
        /// Lists images limited to the AWS accounts in the admin's "Account" role claims, with the
        /// same lookup as GetBundlesAndWorkSpaceCount. No claims means images from every account,
        /// and adminName must match a user.
        /// </summary>
        public async Task<List<Image>> GetImages(string adminName)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                
                var user = await db.Users.Where(u => u.UserName == adminName).FirstOrDefaultAsync();

              
                var userRoles = await db.UserRoles.Where(x => x.UserId == user.Id).Select(x => x.RoleId).ToListAsync();

                var roleClaims = await db.RoleClaims.Where(x => userRoles.Any(y => y == x.RoleId)).ToListAsync();

                var accounts = roleClaims.Where(x => x.ClaimType == "Account").Select(x => x.ClaimValue).ToList();
                var images = db.Images.AsQueryable();

                if (accounts.Count() != 0)
                {
                    // Images are matched on their Account field against the claim values.
                    images = images.Where(x => accounts.Contains(x.Account));
                }

                return await images.ToListAsync();

            }
        }
        /// <summary>
        /// Dropdown items for one account's images: the value is the numeric database Id as a
        /// string, not the AWS image id, and the text is the image name.
        /// </summary>
        public async Task<List<SelectListItem>> GetAccountImages(string awsAccountId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Images.Where(x => x.Account == awsAccountId).OrderBy(x => x.Name).Select(i => new SelectListItem() { Value = i.Id.ToString(), Text = i.Name }).ToListAsync();


            }
        }
        /// <summary>
        /// Returns true when a bundle with this exact name already exists in the account, so true
        /// means the name is taken.
        /// </summary>
        public async Task<bool> CheckBundleNameUnique(string awsAccountId, string bundleName)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Bundles.AnyAsync(x => x.AccountId == awsAccountId && x.Name == bundleName);


            }
        }
        /// <summary>
        /// Looks up by numeric database Id, the value used in GetAccountImages.
        /// </summary>
        public async Task<Image> GetImageFromId(int imageId)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var image = await db.Images.FirstOrDefaultAsync(x => x.Id == imageId);
                return image;
            }
        }
        /// <summary>
        /// Looks up by the AWS ImageId string; returns null when not found.
        /// </summary>
        public async Task<Image> GetImage(string id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var image = await db.Images.FirstOrDefaultAsync(x => x.ImageId == id);
                return image;
            }
        }
        /// <summary>
        /// Returns all email templates and makes sure an "UnusedReminder" template exists, creating
        /// it when missing. The new template starts with DisableEmail set to true.
        /// </summary>
        public async Task<List<EmailTemplate>> GetEmailTemplates()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var templates = await db.EmailTemplates.ToListAsync();
                // The name match is exact, so a template stored with different case does not count
                // and a second one is created.
                if (!templates.Any(x => x.TemplateName == "UnusedReminder"))
                {
                    var template = new EmailTemplate
                    {
                        TemplateName = "UnusedReminder",
                        Email = "<h2>Unused WorkSpace Reminder</h2>\r\n                              <p>Hello {{givenName}}</p>\r\n                              <p>This is an automated message sent from the WorkSpace Management Portal.</p>\r\n                              <p>The WorkSpace ({{workspaceId}}) assigned to your account has not been logged onto in the last {{unusedDays}} days.</p>",
                        DisableEmail = true,
                        Subject="Unused WorkSpace Reminder",
                    };
                    db.EmailTemplates.Add(template);
                    await db.SaveChangesAsync();
                    // Reloads the list after saving so the returned templates include the new row
                    // with its generated key.
                    templates = await db.EmailTemplates.ToListAsync();
                }
                return templates;
            }
        }
        /// <summary>
        /// Reminders are returned with their EmailTemplate loaded, because the context is disposed
        /// before callers could load it lazily.
        /// </summary>
        public async Task<List<EmailReminder>> GetEmailReminders()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.EmailReminders.Include(x=>x.EmailTemplate).ToListAsync();
            }
        }
        public async Task<EmailTemplate> GetEmailTemplate(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var template = await db.EmailTemplates.FirstOrDefaultAsync(x => x.Id == id);
                return template;
            }
        }
        /// <summary>
        /// Finds the built-in template by its fixed name; returns null until GetEmailTemplates has
        /// created it.
        /// </summary>
        public async Task<EmailTemplate> GetUnusedEmailTemplate()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var template = await db.EmailTemplates.FirstOrDefaultAsync(x=>x.TemplateName=="UnusedReminder");
                return template;
            }
        }
        public async Task<EmailReminder> GetEmailReminder(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var template = await db.EmailReminders.FirstOrDefaultAsync(x => x.Id == id);
                return template;
            }
        }
        /// <summary>
        /// Removes by Id; the lookup result goes straight to Remove, so the reminder must exist.
        /// </summary>
        public async Task DeleteEmailReminder(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var reminder = await db.EmailReminders.FirstOrDefaultAsync(x => x.Id == id);
                db.EmailReminders.Remove(reminder);
                await db.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Full-row overwrite of a detached template, the same as the other Update methods.
        /// </summary>
        public async Task UpdateEmailTemplate(EmailTemplate emailTemplate)
        {
            using (var db = _contextFactory.CreateDbContext())
            {

                db.Entry(emailTemplate).State = EntityState.Modified;
                await db.SaveChangesAsync();
            }
        }
        public async Task UpdateEmailReminder(EmailReminder emailReminder)
        {
            using (var db = _contextFactory.CreateDbContext())
            {

                db.Entry(emailReminder).State = EntityState.Modified;
                await db.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Inserts the reminder as passed; after SaveChanges the same object carries any key the
        /// database generates.
        /// </summary>
        public async Task CreateEmailReminder(EmailReminder emailReminder)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                db.EmailReminders.Add(emailReminder);
                await db.SaveChangesAsync();
            }
        }
        
        /// <summary>
        /// Returns the last segment of a name split on backslash or slash. For example,
        /// "domain\JaneDoe" gives "JaneDoe", and "a/b/" gives "b" because empty segments are
        /// dropped. Null or whitespace gives an empty string.
        /// </summary>
        public static string ExtractUsername(string fullUsername)
        {
            if (string.IsNullOrWhiteSpace(fullUsername))
            {
                return string.Empty;
            }

            var parts = fullUsername.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // Reached when the input contains only separators, such as "\\"; the input is then
            // returned unchanged.
            if (parts.Length == 0)
            {
                return fullUsername;
            }

            return parts[parts.Length - 1];
        }
        /// <summary>
        /// Sends a filled-in copy of template id to emailTo. Placeholders are filled from the
        /// workspace whose Email equals emailTo, or with fixed sample values when no workspace
        /// matches. The filled text is written into the tracked template entity, but the method
        /// never saves, so the stored template is not changed. SMTP errors are logged and not
        /// rethrown.
        /// </summary>
        public async Task TestEmailTemplate(int id, string emailTo)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                var ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.Email == emailTo);
                // FindAsync uses the primary key; the template must exist, since its Email is used
                // without a null check.
                var templ = await db.EmailTemplates.FindAsync(id);

                if (ws != null)
                {
                    string simpleUsername = ExtractUsername(ws.Username);

                    var dir = await db.Directories.FirstOrDefaultAsync(x => x.DirectoryId == ws.DirectoryId);
                    // string.Replace with a null replacement removes the placeholder, so a
                    // workspace with a null GivenName or Surname leaves an empty gap instead of
                    // the placeholder text.
                    templ.Email = templ.Email.Replace("{{givenName}}", ws.GivenName);
                    templ.Email = templ.Email.Replace("{{surname}}", ws.Surname);
                    templ.Email = templ.Email.Replace("{{username}}", ws.Username);
                    // The "usernameSimple" placeholder uses ExtractUsername, so "domain\JaneDoe"
                    // is filled as "JaneDoe", while "username" keeps the full stored value.
                    templ.Email = templ.Email.Replace("{{usernameSimple}}", simpleUsername);
                    templ.Email = templ.Email.Replace("{{hostName}}", ws.ComputerName);
                    templ.Email = templ.Email.Replace("{{workspaceId}}", ws.WorkSpId);
                    templ.Email = templ.Email.Replace("{{date}}", DateTime.Today.ToLongDateString());
                    templ.Email = templ.Email.Replace("{{ipAddress}}", ws.IpAddress);

                    

                    // The rebuildTime placeholder is filled from RebootTime only when it has a
                    // value; otherwise the placeholder text stays in the email.
                    if (ws.RebootTime.HasValue)
                    {
                        templ.Email = templ.Email.Replace("{{rebuildTime}}", ws.RebootTime.Value.ToString());
                    }
                    if (ws.LastConnect.HasValue)
                    {
                        // Whole days between today and the date part of LastConnect. For example,
                        // a last connection 10 days ago at 23:00 gives "10", since both sides are
                        // taken at midnight.
                        var days = (DateTime.Today - ws.LastConnect.Value.Date).Days.ToString();
                        templ.Email = templ.Email.Replace("{{unusedDays}}", days);
                    }

                    // The connection alias is preferred over the directory code. When no directory
                    // is found, dir?.DirectoryCode is null and the placeholder is removed.
                    if (dir is not null && !string.IsNullOrEmpty(dir.ConnectionAlias))
                    {
                        templ.Email = templ.Email.Replace("{{registrationCode}}", dir.ConnectionAlias);
                    }
                    else
                    {
                        templ.Email = templ.Email.Replace("{{registrationCode}}", dir?.DirectoryCode);
                    }
                }
                else
                {
                    // Sample values for sending without a matching workspace. The username
                    // placeholders are already replaced by the first pair, so the later repeats
                    // find nothing to change.
                    templ.Email = templ.Email.Replace("{{givenName}}", "Test");
                    templ.Email = templ.Email.Replace("{{surname}}", "User");
                    templ.Email = templ.Email.Replace("{{username}}", "Test.User");
                    templ.Email = templ.Email.Replace("{{registrationCode}}", "wsdub+FRT4567");
                    templ.Email = templ.Email.Replace("{{username}}", "domain\\JaneDoe");
                    templ.Email = templ.Email.Replace("{{usernameSimple}}", "jane.doe");
                    templ.Email = templ.Email.Replace("{{date}}", DateTime.Today.ToLongDateString());
                    // terminationDate, passwordExpiryDate and rebootTime are filled only in this
                    // sample branch; with a real workspace they stay as literal text.
                    templ.Email = templ.Email.Replace("{{terminationDate}}", DateTime.Today.AddDays(14).ToLongDateString());
                    templ.Email = templ.Email.Replace("{{workspaceId}}", "wks-1234567");
                    templ.Email = templ.Email.Replace("{{rebootTime}}", "03:00");
                    templ.Email = templ.Email.Replace("{{passwordExpiryDate}}", DateTime.Today.ToLongDateString());
                    templ.Email = templ.Email.Replace("{{rebuildTime}}", "03:00");
                    templ.Email = templ.Email.Replace("{{hostName}}", "test hostname");
                    templ.Email = templ.Email.Replace("{{ipAddress}}", "192.168.0.1");
                    templ.Email = templ.Email.Replace("{{username}}", "domain\\JaneDoe");
                    templ.Email = templ.Email.Replace("{{usernameSimple}}", "jane.doe");
                }
                // SMTP settings come from the first PortalConfiguration row, which must exist.
                // SMTPPort.Value throws when the port is null.
                var portalConfiguration = await db.PortalConfiguration.FirstOrDefaultAsync();

                string smtpServer = portalConfiguration.SMTPServer;
                int smtpPort = portalConfiguration.SMTPPort.Value;
                string smtpUser = portalConfiguration.SMTPUser;
                string smtpPassword = portalConfiguration.SMTPPwdDecrypted;

                var SmtpClient = new System.Net.Mail.SmtpClient(smtpServer, smtpPort)
                {
                    EnableSsl = portalConfiguration.SMTPTLS,
                    Credentials = new System.Net.NetworkCredential(smtpUser, smtpPassword),
                };
                var mailMessage = new System.Net.Mail.MailMessage(portalConfiguration.FromEmail, emailTo)
                {
                    Subject = templ.Subject,
                    IsBodyHtml = true,
                };
                // Adds a CC only when the core service returns a non-empty address for the
                // recipient.
                var cc = _amazonCoreService.AlternateEmail(emailTo);
                if (!string.IsNullOrEmpty(cc))
                {
                    mailMessage.CC.Add(cc);
                }
                // The template body is wrapped in html and body tags and sent as HTML.
                mailMessage.Body = "<html><body> " + templ.Email + "</body></html>";
                try
                {
                    // Synchronous send. Any failure is both logged through the logging service and
                    // written to a file, and the caller gets no error.
                    SmtpClient.Send(mailMessage);
                }
                catch (System.Exception ex)
                {
                    _loggingService.CreateErrorLog(ex.Message, nameof(ResourcesService), nameof(TestEmailTemplate), LoggingSeverity.Error, ex, LogSource.Admin);
                    _amazonCoreService.WriteToFile("AC 278 Error sending Test Email " + ex?.ToString() + DateTime.Now.ToString());
                }
            }
        }
        /// <summary>
        /// Every EC2 instance type, in database order.
        /// </summary>
        public async Task<List<Ec2InstanceType>> GetEc2InstanceTypes()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Ec2InstanceTypes.ToListAsync();
            }
        }
        /// <summary>
        /// Returns null when no instance type has this Id.
        /// </summary>
        public async Task<Ec2InstanceType> GetEc2InstanceType(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Ec2InstanceTypes.FirstOrDefaultAsync(x=>x.Id==id);
            }
        }
        /// <summary>
        /// Every EC2 schedule type, in database order.
        /// </summary>
        public async Task<List<Ec2ScheduleType>> GetEc2ScheduleTypes()
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Ec2ScheduleTypes.ToListAsync();
            }
        }
        public async Task<Ec2ScheduleType> GetEc2ScheduleType(int id)
        {
            using (var db = _contextFactory.CreateDbContext())
            {
                return await db.Ec2ScheduleTypes.FirstOrDefaultAsync(x => x.Id == id);
            }
        }
        /// <summary>
        /// Overwrites every column from the detached object and returns that same instance.
        /// </summary>
        public async Task<Ec2ScheduleType> UpdateEc2ScheduleType(Ec2ScheduleType scheduledType){
            using (var db = _contextFactory.CreateDbContext())
            {
                db.Entry(scheduledType).State = EntityState.Modified;
                await db.SaveChangesAsync();
                return scheduledType;
            }
        }
        /// <summary>
        /// Inserts and returns the same instance, which after SaveChanges carries any key the
        /// database generates.
        /// </summary>
        public async Task<Ec2ScheduleType> AddEc2ScheduleType(Ec2ScheduleType scheduledType){
            using (var db = _contextFactory.CreateDbContext())
            {
                db.Ec2ScheduleTypes.Add(scheduledType);
                await db.SaveChangesAsync();
                return scheduledType;
            }
        }
        /// <summary>
        /// Full-row overwrite of the instance type; returns the passed object.
        /// </summary>
        public async Task<Ec2InstanceType> UpdateEc2InstanceType(Ec2InstanceType instanceType){
            using (var db = _contextFactory.CreateDbContext())
            {
                db.Entry(instanceType).State = EntityState.Modified;
                await db.SaveChangesAsync();
                return instanceType;
            }
        }
        /// <summary>
        /// Inserts and returns the same instance, with any key generated by the database filled in
        /// after saving.
        /// </summary>
        public async Task<Ec2InstanceType> AddEc2InstanceType(Ec2InstanceType instanceType){
            using (var db = _contextFactory.CreateDbContext())
            {
                db.Ec2InstanceTypes.Add(instanceType);
                await db.SaveChangesAsync();
                return instanceType;
            }
        }
        /// <summary>
        /// Buckets quota metrics by PercentageFree using three separate counts: above 20 is
        /// healthy, above 10 up to 20 is warning, and 10 or less is danger. For example, 20 counts
        /// as warning and 10 as danger.
        /// </summary>
        public async Task<ServiceQuotaSummaryDto> GetQuotasSummery()
        {
            using var db = _contextFactory.CreateDbContext();
            var healthy = await db.ServiceQuotaMetrics.Where(x => x.PercentageFree > 20).CountAsync();
            var warning = await db.ServiceQuotaMetrics.Where(x => x.PercentageFree <= 20 && x.PercentageFree > 10).CountAsync();

            var danger = await db.ServiceQuotaMetrics.Where(x => x.PercentageFree <= 10).CountAsync();
            return new ServiceQuotaSummaryDto
            {
                Healthy = healthy,
                Warning = warning,
                Danger = danger
            };
        }
    }
}
