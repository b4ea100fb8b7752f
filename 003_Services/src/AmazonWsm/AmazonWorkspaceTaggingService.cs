/*
 * Keeps WorkSpaces tags in AWS and the portal's database Tags table in step. Single-tag create and
 * delete calls act on AWS directly. Bulk delete finds matching database tag rows and queues one
 * background deletion per row, and each job removes the tag from AWS and then from the database.
 * UpdateAllWorkSpaceTags walks every account and region, fetches the live tags through the
 * Resource Groups Tagging API and writes the Skip_Convert and map-migrated tags where needed. It
 * then diffs the result against the stored rows and saves the difference. Clients come from the
 * injected factory, except that queued deletions on non-master accounts build their own client
 * from assumed-role credentials.
 */
using Amazon.Runtime;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using System.Net;
using System.Threading.Tasks;
using Amazon;
using Amazon.ResourceGroupsTaggingAPI;
using Amazon.ResourceGroupsTaggingAPI.Model;

namespace Services.AmazonWsm;

public class AmazonWorkspaceTaggingService : IAmazonWorkspaceTaggingService
{
    /// <summary>
    /// Builds WorkSpaces and Resource Groups Tagging clients from an account id and a region system
    /// name.
    /// </summary>
    private readonly IAmazonClientFactory _amazonClientFactory;
    /// <summary>
    /// Supplies account lookup, role assumption and a plain-text log file.
    /// </summary>
    private readonly IAmazonCoreService _amazonCoreService;
    /// <summary>
    /// A factory rather than a shared context, so each method, including queued background jobs,
    /// opens and disposes its own context.
    /// </summary>
    private readonly IDbContextFactory<WsmContext> _contextFactory;
    private readonly ILoggingService _loggingService;


    public AmazonWorkspaceTaggingService(IDbContextFactory<WsmContext> contextFactory,
        IAmazonCoreService amazonCoreService, ILoggingService loggingService, IAmazonClientFactory amazonClientFactory)
    {
        _contextFactory = contextFactory;
        _amazonCoreService = amazonCoreService;
        _loggingService = loggingService;
        _amazonClientFactory = amazonClientFactory;
    }

    /// <summary>
    /// Adds one tag to one WorkSpace through the factory client and returns the raw AWS response.
    /// Nothing is written to the database, and AWS errors reach the caller.
    /// </summary>
    public async Task<CreateTagsResponse> CreateTag(string account, string region, string workspaceId, Amazon.WorkSpaces.Model.Tag tag)
    {
        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
        List<Amazon.WorkSpaces.Model.Tag> taglist = [tag];
        var wsreq = new CreateTagsRequest
        {
            ResourceId = workspaceId,
            Tags = taglist
        };
        var tagresult = await client.CreateTagsAsync(wsreq);

        return tagresult;
    }

    public async Task<string> DeleteBulkTag(string tagName, string username)
    {
        // The context lives for the whole call, but background jobs queued below open their own
        // contexts when they run.
        using var db = _contextFactory.CreateDbContext();

        try
        {
            // Yields one entry per matching tag row, reached through the row's WorkSpace
            // navigation. If a WorkSpace has two rows with this tag name, it gets two jobs, and
            // the count in the returned message counts rows.
            var workSpacesWithTag = await db.Tags
                .Where(x => x.TagName == tagName)
                .Select(x => new
                {
                    x.WorkSpace.WorkSpId,
                    x.WorkSpace.DirectoryId,
                    x.WorkSpace.DirectoryWorkspaceId,
                    x.WorkSpace.Account,
                    x.WorkSpace.Region
                }).ToListAsync();


            if (workSpacesWithTag.Count == 0)
            {
                return $"No WorkSpaces found with Tag Name: {tagName}";
            }

            foreach (var workspace in workSpacesWithTag)
            {
                try
                {
                    //Fire to a background job
                    BackgroundJob.Enqueue(() => DeleteTag(workspace.WorkSpId, workspace.DirectoryWorkspaceId,
                        workspace.Account, workspace.Region, tagName, username));
                }
                catch (Exception exception)
                {
                    _amazonCoreService.WriteToFile(
                        $"AmazonWorkspaceService 2586 {exception.Message} {DateTime.Now}");
                    _loggingService.CreateErrorLog("Error removing tag from WorkSpace", "AmazonWorkspaceTaggingService",
                        "DeleteBulkTag", LoggingSeverity.Error, exception, LogSource.Api);
                }
            }

            // Reports how many jobs were queued, not how many deletions succeeded, since none have
            // run yet.
            return $"{workSpacesWithTag.Count} Tags queued for removal";
        }
        catch (Exception exception)
        {
            _loggingService.CreateErrorLog(exception.Message, "AmazonWorkspaceTaggingService", "DeleteBulkTag",
                LoggingSeverity.Error, exception, LogSource.Api);
            // Query failures are logged and rethrown, so the caller sees them, unlike per-row
            // enqueue failures, which are only logged.
            throw;
        }
    }

    /// <summary>
    /// Removes one tag key from one WorkSpace using the factory client. It neither checks nor
    /// updates the database, and AWS errors propagate.
    /// </summary>
    public async Task<DeleteTagsResponse> DeleteTag(string account, string region, string workspaceId,
        string keyName)
    {
        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
        List<string> keys = [keyName];
        var wsreq = new DeleteTagsRequest
        {
            ResourceId = workspaceId,
            TagKeys = keys
        };
        var tagresult = await client.DeleteTagsAsync(wsreq);

        return tagresult;
    }


    /// <summary>
    /// Background job body queued by DeleteBulkTag. The id is the AWS WorkSpace id, and
    /// directoryWorkspaceId is the database key used to find the stored rows. Every exception is
    /// logged and swallowed, so the job always finishes as succeeded and Hangfire will not retry
    /// it.
    /// </summary>
    public async Task DeleteTag(string id, int directoryWorkspaceId, string account, string region, string key,
        string username)
    {
        // The account record decides how the client is built, and for non-master accounts it
        // supplies the role to assume.
        var awsAccount = _amazonCoreService.GetAccountforWs(account);
        var master = awsAccount.MasterAccount;
        var client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);

        if (master == false)
        {
            // Accounts that are not the master are reached through an assumed role, with standard
            // retry mode and up to 5 retries. This replaces the factory client created above.
            AmazonWorkSpacesConfig clientConfig = new()
            {
                RetryMode = RequestRetryMode.Standard,
                MaxErrorRetry = 5,
                RegionEndpoint = RegionEndpoint.GetBySystemName(region)
            };
            var creds = await _amazonCoreService.AssumeRole(awsAccount.AccountId, awsAccount.RoleToAssum);
            client = new AmazonWorkSpacesClient(creds, clientConfig);
        }

        try
        {
            // Describes the WorkSpace first so the delete targets the id AWS reports back. If the
            // response carries no Workspaces collection, the job ends without touching AWS or the
            // database.
            List<string> workSpaceIds = [id];

            var wsreq = new DescribeWorkspacesRequest
            {
                WorkspaceIds = workSpaceIds
            };

            var awsws = await client.DescribeWorkspacesAsync(wsreq);
            if (awsws.Workspaces == null)
            {
                return;
            }

            var workSpaceResponse = awsws.Workspaces.FirstOrDefault();

            var removeRequest = new DeleteTagsRequest
            {
                ResourceId = workSpaceResponse.WorkspaceId,
                TagKeys = [key]
            };

            var response = await client.DeleteTagsAsync(removeRequest);
            // Database rows are removed only after AWS confirms with HTTP 200. A failed or non-OK
            // delete leaves the stored tag in place, where the next UpdateAllWorkSpaceTags run
            // will reconcile it.
            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                _amazonCoreService.WriteToFile($"Tag {key} deleted from WorkSpace {id} by {username}");
                try
                {
                    // Find the tag in the database and remove it
                    using var db = _contextFactory.CreateDbContext();
                    // Matches on key only, so every stored row with this name on the WorkSpace is
                    // removed, whatever its value.
                    var tagsToRemove = await db.Tags
                        .Where(x => x.DirectoryWorkspaceId == directoryWorkspaceId && x.TagName == key)
                        .ToListAsync();
                    db.Tags.RemoveRange(tagsToRemove);
                    await db.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    // Logged separately from the outer catch, because by this point the tag is
                    // already gone from AWS and only the database copy is stale.
                    _loggingService.CreateErrorLog("Error removing tag from database",
                        "AmazonWorkspaceTaggingService",
                        "DeleteTag", LoggingSeverity.Error, e, LogSource.Api);
                }
            }
        }
        catch (Exception e)
        {
            _loggingService.CreateErrorLog("Error deleting tag", "AmazonWorkspaceTaggingService",
                "DeleteTag", LoggingSeverity.Error, e, LogSource.Api);
        }
    }

    /// <summary>
    /// Describes the tags on one WorkSpace with a client the caller has already built. Failures are
    /// logged and rethrown.
    /// </summary>
    public async Task<DescribeTagsResponse> GetWorkSpaceTags(string workspace, string WSRegion,
        IAmazonWorkSpaces client, string account)
    {
        var wsreq = new DescribeTagsRequest
        {
            ResourceId = workspace
        };
        try
        {
            var wstags = await client.DescribeTagsAsync(wsreq);
            return wstags;
        }
        catch (Exception exception)
        {
            _loggingService.CreateErrorLog(exception.Message, "AmazonWorkspaceTaggingService", "GetWorkSpaceTags",
                LoggingSeverity.Error, exception, LogSource.Api);
            throw;
        }
    }

    /// <summary>
    /// Takes the text after the last slash of an ARN. For example,
    /// "arn:aws:workspaces:us-east-1:111122223333:workspace/ws-abc123" gives "ws-abc123". Null or
    /// empty input comes back as given, as does input with no slash or a trailing slash, such as
    /// "abc/". The caller then drops any value that is not a known WorkSpace id.
    /// </summary>
    private static string WorkspaceIdFromArn(string arn)
    {
        if (string.IsNullOrEmpty(arn))
        {
            return arn;
        }

        var slashIdx = arn.LastIndexOf('/');
        if (slashIdx < 0 || slashIdx + 1 >= arn.Length)
        {
            return arn;
        }

        return arn[(slashIdx + 1)..];
    }

    /// <summary>
    /// Runs the reconcile for every account × region pair, and each pair is isolated by its own
    /// try/catch so one failure does not stop the rest. Within a pair the order matters. Known
    /// WorkSpaces and stored tags load first, then all AWS tags are paged in, then Skip_Convert and
    /// map-migrated are written to AWS. The local tag lists are updated to match those writes, then
    /// diffed against the database and saved once.
    /// </summary>
    public async Task UpdateAllWorkSpaceTags()
    {
        using var db = _contextFactory.CreateDbContext();
        // Entities are loaded with AsNoTracking and only ever passed to AddRange or RemoveRange,
        // which set their state explicitly. Automatic change scanning therefore adds nothing here.
        db.ChangeTracker.AutoDetectChangesEnabled = false;

        var accounts = db.AWSAccounts.AsNoTracking().ToList();
        var regions = db.Regions.AsNoTracking().ToList();

        var customSettings = db.CustomSettings
            .AsNoTracking()
            .FirstOrDefault();

        // One value applies to every WorkSpace. If there are no settings rows or the code is
        // blank, the map-migrated step is skipped entirely.
        var sharedMapMigratedValue = customSettings?.MapMigratedCode;

        foreach (var account in accounts)
        {
            foreach (var region in regions)
            {
                try
                {
                    var resourceClient =
                        await _amazonClientFactory.CreateResourceGroupTaggingClient(account.AccountId,
                            region.SystemName);

                    // Used for the Skip_Convert and map-migrated writes.
                    var workSpacesClient =
                        await _amazonClientFactory.CreateWorkSpacesClient(account.AccountId, region.SystemName);

                    // Only WorkSpaces with an AWS id can be matched to ARNs, so rows without
                    // WorkSpId are left out and their stored tags are never touched.
                    var workSpaces = db.DirectoryWorkspaces
                        .AsNoTracking()
                        .Where(x => x.Account == account.AccountId &&
                                    x.Region == region.SystemName &&
                                    x.WorkSpId != null)
                        .Select(x => new
                        {
                            x.WorkSpId,
                            x.DirectoryWorkspaceId,
                            x.NestedVirtualizationEnabled
                        })
                        .ToList();

                    if (workSpaces.Count == 0)
                    {
                        continue;
                    }

                    // Grouping tolerates duplicate AWS ids, which would make ToDictionary throw.
                    // It serves as the set of ids used to filter tagging results to WorkSpaces
                    // this database knows about.
                    var workSpaceByExternalId = workSpaces
                        .GroupBy(x => x.WorkSpId!)
                        .ToDictionary(group => group.Key, group => group.First().DirectoryWorkspaceId);

                    var workSpaceIds = workSpaces
                        .Select(x => x.DirectoryWorkspaceId)
                        .ToList();

                    // Loads stored tags for the pair's WorkSpaces in one query and then groups
                    // them in memory per WorkSpace.
                    var existingTags = db.Tags
                        .AsNoTracking()
                        .Where(tag => workSpaceIds.Contains(tag.DirectoryWorkspaceId))
                        .ToList();

                    var existingTagsByWorkSpace = existingTags
                        .GroupBy(tag => tag.DirectoryWorkspaceId)
                        .ToDictionary(group => group.Key, group => group.ToList());

                    var awsTagsByWorkspaceId = new Dictionary<string, List<Amazon.ResourceGroupsTaggingAPI.Model.Tag>>();

                    string? paginationToken = null;

                    do
                    {
                        // The API pages its results. Each page holds at most 50 WorkSpace
                        // resources, and the token from one response is sent with the next
                        // request.
                        var request = new GetResourcesRequest
                        {
                            ResourceTypeFilters = ["workspaces:workspace"],
                            ResourcesPerPage = 50,
                            PaginationToken = paginationToken
                        };

                        var awsTagResponse = await resourceClient.GetResourcesAsync(request);

                        foreach (var resourceTagMapping in awsTagResponse.ResourceTagMappingList)
                        {
                            var workSpaceId = WorkspaceIdFromArn(resourceTagMapping.ResourceARN ?? string.Empty);
                            if (string.IsNullOrWhiteSpace(workSpaceId) ||
                                !workSpaceByExternalId.ContainsKey(workSpaceId))
                            {
                                continue;
                            }

                            // Tags are copied into new objects and a new list, so the later Add
                            // and Value updates change only this local view and never the SDK
                            // response. A mapping with null Tags becomes an empty list.
                            awsTagsByWorkspaceId[workSpaceId] = resourceTagMapping.Tags?
                                .Select(tag => new Amazon.ResourceGroupsTaggingAPI.Model.Tag
                                {
                                    Key = tag.Key,
                                    Value = tag.Value
                                })
                                .ToList() ?? [];
                        }

                        // A blank token is treated as the end of the results, which stops the
                        // do/while.
                        paginationToken = string.IsNullOrWhiteSpace(awsTagResponse.PaginationToken)
                            ? null
                            : awsTagResponse.PaginationToken;
                    } while (!string.IsNullOrWhiteSpace(paginationToken));

                    var tagsToAdd = new List<Models.PortalTag>();
                    var tagsToRemove = new List<Models.PortalTag>();

                    foreach (var workSpace in workSpaces)
                    {
                        var externalWorkspaceId = workSpace.WorkSpId!;
                        var databaseWorkspaceId = workSpace.DirectoryWorkspaceId;
                        // A WorkSpace absent from the tagging results gets a fresh empty list. All
                        // its stored tags then become removals unless tags are written to it
                        // below.
                        var awsTags = awsTagsByWorkspaceId.TryGetValue(externalWorkspaceId, out var resourceTags)
                            ? resourceTags
                            : [];

                        // The check is on the key only, so an existing Skip_Convert tag with any
                        // value is left alone.
                        if (workSpace.NestedVirtualizationEnabled &&
                            !awsTags.Any(tag => string.Equals(tag.Key, "Skip_Convert", StringComparison.Ordinal)))
                        {
                            try
                            {
                                var skipConvertTagResponse = await workSpacesClient!.CreateTagsAsync(new CreateTagsRequest
                                {
                                    ResourceId = externalWorkspaceId,
                                    Tags =
                                    [
                                        new Amazon.WorkSpaces.Model.Tag
                                        {
                                            Key = "Skip_Convert",
                                            Value = "Nested Virtualization"
                                        }
                                    ]
                                });

                                // Recorded locally only after AWS accepts the write, so the diff
                                // below stores it. If the write fails, the tag stays out of the
                                // database and the next run tries again.
                                awsTags.Add(new Amazon.ResourceGroupsTaggingAPI.Model.Tag
                                {
                                    Key = "Skip_Convert",
                                    Value = "Nested Virtualization"
                                });
                            }
                            catch (Exception e)
                            {
                                _loggingService.CreateErrorLog("Adding Skip_Convert tag failed " +
                                                               $"for WorkSpace {externalWorkspaceId}, " +
                                                               $"account {account.AccountId}, " +
                                                               $"region {region.SystemName}",
                                    "AmazonWorkspaceTaggingService",
                                    "UpdateAllWorkspaceTags",
                                    LoggingSeverity.Error,
                                    e,
                                    LogSource.Api);
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(sharedMapMigratedValue))
                        {
                            var mapMigrated = awsTags
                                .FirstOrDefault(tag =>
                                    string.Equals(tag.Key, "map-migrated", StringComparison.Ordinal));

                            // Written when the tag is missing or its value differs by ordinal
                            // comparison. CreateTags on an existing key replaces its value. For
                            // example, a stored "mig123" against a configured "mig456" is
                            // overwritten.
                            if (mapMigrated == null ||
                                !string.Equals(mapMigrated.Value, sharedMapMigratedValue, StringComparison.Ordinal))
                            {
                                try
                                {
                                    var mapMigratedTagResponse = await workSpacesClient!.CreateTagsAsync(new CreateTagsRequest
                                    {
                                        ResourceId = externalWorkspaceId,
                                        Tags =
                                        [
                                            new Amazon.WorkSpaces.Model.Tag
                                            {
                                                Key = "map-migrated",
                                                Value = sharedMapMigratedValue
                                            }
                                        ]
                                    });

                                    // Pauses half a second after each successful map-migrated
                                    // write before moving on to the next WorkSpace.
                                    await Task.Delay(500);

                                    // Keeps the local list equal to what AWS now holds, so the
                                    // diff sees the new value rather than the old one.
                                    if (mapMigrated != null)
                                    {
                                        mapMigrated.Value = sharedMapMigratedValue;
                                    }
                                    else
                                    {
                                        awsTags.Add(new Amazon.ResourceGroupsTaggingAPI.Model.Tag
                                        {
                                            Key = "map-migrated",
                                            Value = sharedMapMigratedValue
                                        });
                                    }
                                }
                                catch (Exception e)
                                {
                                    _loggingService.CreateErrorLog($"Adding/updating {"map-migrated"} tag failed " +
                                                                   $"for WorkSpace {externalWorkspaceId}, " +
                                                                   $"account {account.AccountId}, " +
                                                                   $"region {region.SystemName}",
                                        "AmazonWorkspaceTaggingService",
                                        "UpdateAllWorkspaceTags",
                                        LoggingSeverity.Error,
                                        e,
                                        LogSource.Api);
                                }
                            }
                        }

                        var existingWorkSpaceTags =
                            existingTagsByWorkSpace.TryGetValue(databaseWorkspaceId, out var dbTags)
                                ? dbTags
                                : [];

                        // A stored row is removed when no AWS tag matches both its key and its
                        // value. A changed value therefore gives one removal and one addition. For
                        // example, stored Owner=A against AWS Owner=B removes Owner=A and adds
                        // Owner=B.
                        foreach (var dbTag in existingWorkSpaceTags)
                        {
                            if (!awsTags.Any(awsTag =>
                                    string.Equals(awsTag.Key, dbTag.TagName, StringComparison.Ordinal) &&
                                    string.Equals(awsTag.Value, dbTag.TagValue, StringComparison.Ordinal)))
                            {
                                tagsToRemove.Add(dbTag);
                            }
                        }

                        // The mirror check adds every AWS key/value pair that has no identical
                        // stored row. Duplicate stored rows for the same pair all survive, because
                        // each of them matches.
                        foreach (var awsTag in awsTags)
                        {
                            if (!existingWorkSpaceTags.Any(dbTag =>
                                    string.Equals(dbTag.TagName, awsTag.Key, StringComparison.Ordinal) &&
                                    string.Equals(dbTag.TagValue, awsTag.Value, StringComparison.Ordinal)))
                            {
                                tagsToAdd.Add(new Models.PortalTag
                                {
                                    DirectoryWorkspaceId = databaseWorkspaceId,
                                    TagName = awsTag.Key,
                                    TagValue = awsTag.Value
                                });
                            }
                        }
                    }

                    if (tagsToRemove.Count > 0)
                    {
                        // These rows came from an AsNoTracking query, so RemoveRange attaches them
                        // and marks them deleted.
                        db.Tags.RemoveRange(tagsToRemove);
                    }

                    if (tagsToAdd.Count > 0)
                    {
                        db.Tags.AddRange(tagsToAdd);
                    }

                    // One save per account and region, skipped when nothing differs.
                    if (tagsToAdd.Count > 0 || tagsToRemove.Count > 0)
                    {
                        await db.SaveChangesAsync();
                    }
                }
                catch (Exception e)
                {
                    // Drops any pending adds and removals from the failed pair. Otherwise they
                    // would be saved along with the next pair's changes on the same context.
                    db.ChangeTracker.Clear();
                    _loggingService.CreateErrorLog($"Tag sync failed for account {account.AccountId} " +
                                                   $"region {region.SystemName}",
                        "AmazonWorkspaceTaggingService",
                        "UpdateAllWorkspaceTags",
                        LoggingSeverity.Error,
                        e,
                        LogSource.Api);
                }
            }
        }
    }

    /// <summary>
    /// Tags the single WorkSpace with database key id, first in AWS and then with a new database
    /// row. If the AWS call throws, nothing is saved.
    /// </summary>
    public async Task AddBulkTag(int id, string tagName, string tagValue)
    {
        using var db = _contextFactory.CreateDbContext();
        // The database row supplies the account, the region and the AWS WorkSpace id needed to
        // build the client and the request.
        var ws = await db.DirectoryWorkspaces.FirstOrDefaultAsync(x => x.DirectoryWorkspaceId == id);
        var client = await _amazonClientFactory.CreateWorkSpacesClient(ws.Account, ws.Region);

        var tagList = new List<Amazon.WorkSpaces.Model.Tag>
        {
            new()
            {
                Key = tagName,
                Value = tagValue
            }
        };

        var wsTagRequest = new CreateTagsRequest
        {
            ResourceId = ws.WorkSpId,
            Tags = tagList
        };

        // The database row is added only after this call returns, so a stored tag never exists
        // without the AWS write having been attempted successfully.
        await client.CreateTagsAsync(wsTagRequest);

        var tag = new Models.PortalTag
        {
            DirectoryWorkspaceId = id,
            TagName = tagName,
            TagValue = tagValue
        };

        // This adds a row without checking for an existing one with the same name and value. A
        // repeated call therefore stores a duplicate, and the next sync keeps it.
        db.Tags.Add(tag);
        await db.SaveChangesAsync();
    }
}
