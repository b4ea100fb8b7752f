#region Using Directives

using System.Threading.Tasks;
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;

#endregion

/// <summary>
///     Provides the functions to deal with tags in Amazon Workspaces
/// </summary>

namespace Services.AmazonWsm;

public interface IAmazonWorkspaceTaggingService
{
    /// <summary>
    /// Adds one tag name and value to the record with this int id.
    /// </summary>
    Task AddBulkTag( int id, string tagName, string tagValue);

    Task<CreateTagsResponse> CreateTag(string account,
        string region,
        string workspaceId, Tag tag);

    /// <summary>
    /// Deletes by tag name alone, with no workspace argument.
    /// </summary>
    Task<string> DeleteBulkTag(string tagName, string username);

    /// <summary>
    /// Two DeleteTag overloads: this one takes the database id and a username, and the other works
    /// by account, region, workspace and key and returns the raw response.
    /// </summary>
    Task DeleteTag(string id, int directoryWorkspaceId, string account,
        string region, string key,
        string username);

    Task<DeleteTagsResponse> DeleteTag(string account,
        string region,
        string workspaceId,
        string keyName);

    /// <summary>
    ///     Gets the tags for a specific workspace
    /// </summary>
    /// <param name="workspace"></param>
    /// <param name="WSRegion"></param>
    /// <param name="client"></param>
    /// <param name="account"></param>
    /// <returns></returns>
    Task<DescribeTagsResponse>
        GetWorkSpaceTags(string workspace, string WSRegion, IAmazonWorkSpaces client, string account);

    Task UpdateAllWorkSpaceTags();
}
