// AWS stand-in for the Resource Groups Tagging API: GetResources over the tags the region's WorkSpaces and AppStream resources carry.
using Amazon.ResourceGroupsTaggingAPI.Model;

namespace Amazon.ResourceGroupsTaggingAPI
{
    using AwsStandIn;

    public partial interface IAmazonResourceGroupsTaggingAPI
    {
        Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonResourceGroupsTaggingAPIClient
    {
        public Task<GetResourcesResponse> GetResourcesAsync(GetResourcesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.GetResources(this, r, request), cancellationToken);
    }

    /// <summary>
    /// GetResources: every resource of the region that has tags (workspaces:workspace, :directory,
    /// :workspacebundle, :workspaceimage, :workspacespool, appstream:fleet, :stack), as ARN and tags;
    /// ResourceTypeFilters ("service" or "service:type"), TagFilters (key, and any of its values) and
    /// ResourceARNList narrow it; ResourcesPerPage 1–100 (default 50) with PaginationToken.
    /// </summary>
    internal static class StandIn
    {
        /// <summary>
        /// Only these seven WorkSpaces and AppStream resource types are ever listed, whereas the
        /// real GetResources covers tagged resources of every service that supports tagging.
        /// </summary>
        private static IEnumerable<(string type, string arn, string id)> Resources(AmazonResourceGroupsTaggingAPIClient c, RegionState r)
        {
            foreach (var w in r.Workspaces) yield return ("workspaces:workspace", c.Arn("workspaces", "workspace/" + w.WorkspaceId), w.WorkspaceId);
            foreach (var d in r.WorkspaceDirectories) yield return ("workspaces:directory", c.Arn("workspaces", "directory/" + d.DirectoryId), d.DirectoryId);
            foreach (var b in r.WorkspaceBundles.Where(b => b.Owner != "AMAZON")) yield return ("workspaces:workspacebundle", c.Arn("workspaces", "workspacebundle/" + b.BundleId), b.BundleId);
            foreach (var i in r.WorkspaceImages) yield return ("workspaces:workspaceimage", c.Arn("workspaces", "workspaceimage/" + i.ImageId), i.ImageId);
            foreach (var p in r.WorkspacesPools) yield return ("workspaces:workspacespool", c.Arn("workspaces", "workspacespool/" + p.PoolId), p.PoolId);
            foreach (var f in r.AppStreamFleets) yield return ("appstream:fleet", f.Arn ?? c.Arn("appstream", "fleet/" + f.Name), f.Arn ?? f.Name);
            foreach (var s in r.AppStreamStacks) yield return ("appstream:stack", s.Arn ?? c.Arn("appstream", "stack/" + s.Name), s.Arn ?? s.Name);
        }

        public static GetResourcesResponse GetResources(AmazonResourceGroupsTaggingAPIClient c, RegionState r, GetResourcesRequest q)
        {
            if (q.ResourcesPerPage is < 1 or > 100)
                throw StandInErrors.Make<InvalidParameterException>("ResourcesPerPage must be between 1 and 100.", "InvalidParameterException");
            var typeFilters = q.ResourceTypeFilters ?? new List<string>();
            var tagFilters = q.TagFilters ?? new List<TagFilter>();
            var arns = q.ResourceARNList ?? new List<string>();
            var mappings = new List<ResourceTagMapping>();
            foreach (var (type, arn, id) in Resources(c, r))
            {
                if (!r.Tags.TryGetValue(id, out var tags) || tags.Count == 0) continue;
                if (typeFilters.Count > 0 && !typeFilters.Any(f => f == type || f == type.Split(':')[0])) continue;
                if (arns.Count > 0 && !arns.Contains(arn)) continue;
                if (!tagFilters.All(f => tags.Any(t => t.Key == f.Key && (f.Values == null || f.Values.Count == 0 || f.Values.Contains(t.Value))))) continue;
                mappings.Add(new ResourceTagMapping { ResourceARN = arn, Tags = tags.Select(t => new Tag { Key = t.Key, Value = t.Value }).ToList() });
            }
            var page = Paging.Page(mappings, q.PaginationToken, q.ResourcesPerPage, 50, out var next,
                m => StandInErrors.Make<PaginationTokenExpiredException>(m, "PaginationTokenExpiredException"));
            return new GetResourcesResponse { ResourceTagMappingList = page, PaginationToken = next ?? "" };
        }
    }
}
